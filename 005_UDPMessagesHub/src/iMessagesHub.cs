using System;

namespace UDPMessagesHub
{
    public interface iMessagesHub
    {
        /// <summary>
        /// This is the event that will execute when there is an incoming UDP Message
        /// </summary>
        public event EventHandler<string> MessageUpdate;
        /// <summary>
        /// A value of zero or below keeps Start from listening.
        /// </summary>
        public int UDPPort { get; }

        public void Start();
        /// <summary>
        /// This method receives the UDP Messages
        /// </summary>
        /// <param name="interval">The interval that we should listen for messages</param>
        public void ListenForMessages(TimeSpan interval);
        /// <summary>
        /// Stopping takes effect once the listener's loop next checks for cancellation.
        /// </summary>
        public void Stop();
    }
}
