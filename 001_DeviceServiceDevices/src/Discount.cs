/*
 * Requests discount data and returns the reply text with its first 10 and last 2 bytes removed, or
 * null when the reply is late or too short to trim.
 */
using System;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Discount' Command format.
    /// reads discount data from machine
    /// </summary>
    public class Discount : UCBCommand, iUCBCommand
    {
        public Discount()
        {
            Completed = false;
            Etx = false;
            Name = "Discount";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\u0002discount?\r\n");
        }

        public iUCBResponse GetResult()
        {
            UCBResponse resultObject = null;

            // Waits up to one second; if no completed reply arrives in time, TimedOut is set and
            // null is returned.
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
                    // A 20-byte reply keeps the 8 bytes at positions 10 through 17; a reply under
                    // 12 bytes throws here and the caught exception leaves the result null.
                    byte[] result = new byte[response.Length - 12];
                    Buffer.BlockCopy(response, 10, result, 0, response.Length - 12);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);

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
}
