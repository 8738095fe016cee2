/*
 * Requests slave machine data and returns the reply text without its first 32 and last 2 bytes, or
 * null on timeout or on a reply too short to trim.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'slave' Command format.
    /// checks slave machine inventory and availability
    /// </summary>
    public class Slave : UCBCommand, iUCBCommand
    {
        public Slave()
        {
            Completed = false;
            Etx = false;
            Name = "Get Slave";
            // Allows up to 30 seconds for the reply.
            Timeout = 30000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return "\x02slave?\r\n";
        }

        public iUCBResponse GetResult()
        {
            UCBResponse resultObject = null;

            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // A 40-byte reply yields the 6 bytes at positions 32 through 37; under 34
                    // bytes the allocation throws and null is returned.
                    byte[] result = new byte[response.Length - 34];
                    Buffer.BlockCopy(response, 32, result, 0, response.Length - 34);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);

                    // Only the trimmed text is returned, in a plain UCBResponse; no per-machine
                    // flags are parsed here.
                    resultObject = new UCBResponse()
                    {
                        Response = strResult
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }

            return resultObject;
        }
    }

    /// <summary>
    /// Three machine flags alongside the raw reply text.
    /// </summary>
    public class SlaveResult : iUCBResponse
    {
        public bool SlaveMachine1 { get; set; }
        public bool SlaveMachine2 { get; set; }
        public bool SlaveMachine3 { get; set; }
        public string Response { get; set; }
    }
}
