/*
 * Listens on a UDP port on a background task and raises MessageUpdate with each non-empty datagram
 * decoded as UTF-8. Start creates the cancellation source and launches the listener, and Stop
 * cancels that source. That shared source is the only state linking them: the loop checks it on
 * each pass, and both a failed port bind and the end of the loop dispose and clear it, which lets
 * Start run again. After each receive attempt the loop pauses for the interval.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using NLog;

using SecondScreen.Configuration;

namespace UDPMessagesHub
{
    public class MessagesHub : iMessagesHub
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private CancellationTokenSource cts;
        private TimeSpan interval;
        private SecondScreenConfiguration config;
        public event EventHandler<string> MessageUpdate;
        public int UDPPort { get; private set; }

        public MessagesHub(SecondScreenConfiguration ssConfig)
        {
            config = ssConfig;
            UDPPort = config.UDPPort;
        }
        public void Start()
        {
            // If a listener is already running, or the configured port is zero or negative, Start
            // only logs a warning and does nothing else.
            if (cts is null && UDPPort > 0)
            {
                cts = new CancellationTokenSource();
                // One second between receive attempts.
                interval = new TimeSpan(0, 0, 1);
                ListenForMessages(interval);
            }
            else
            {
                logger.Warn("Unable to start UDP Messages client");
            }
        }

        /// <summary>
        /// This stops the current UDP Messages hub
        /// </summary>
        public void Stop()
        {
            cts?.Cancel();
        }

        public void ListenForMessages(TimeSpan interval)
        {
            UdpReceiveResult message;
            // Returns at once without keeping the started task, so errors inside the listener show
            // up only in the log.
            Task.Factory.StartNew(async () =>
            {
                UdpClient udpClient;
                try
                {
                    udpClient = new(UDPPort);
                }
                catch (SocketException ex)
                {
                    // The port is taken: nothing listens, and the token source is cleared so that
                    // Start can try again.
                    logger.Error(ex, "An exception was thrown while attempting to open UDP port " + UDPPort);
                    cts.Dispose();
                    cts = null;
                    return;
                }
                using (udpClient)
                {
                    while (!cts.IsCancellationRequested)
                    {
                        try
                        {
                            // The token ends a pending receive, so Stop ends the loop at once.
                            message = await udpClient.ReceiveAsync(cts.Token);
                            if (message.Buffer != null && message.Buffer.Length > 0)
                            {
                                MessageUpdate?.Invoke(this, Encoding.UTF8.GetString(message.Buffer));
                                Console.WriteLine($"Incoming Message: {Encoding.UTF8.GetString(message.Buffer)}");
                                Console.WriteLine(Environment.NewLine);
                            }
                        }
                        catch (Exception ex)
                        {
                            // After a cancellation the token stays cancelled, so the while check
                            // ends the loop on this pass.
                            if (ex is OperationCanceledException)
                            {
                                logger.Info("UDP Messages Client was stopped");
                            }
                            else
                            {
                                logger.Error(ex, "An exception was thrown while attempting to listen for UDP messages");
                            }
                        }
                        // Waiting on the token's handle returns early once Stop cancels, so the
                        // pause does not hold up shutdown.
                        cts.Token.WaitHandle.WaitOne(interval);
                    }
                    // Clearing the source here lets a later Start begin a new listener.
                    cts.Dispose();
                    cts = null;
                }
            });
        }
    }
}
