/*
 * Requests the disabled-selections list and returns the reply text with its first 10 and last 2
 * bytes cut off, or null on timeout or on a reply too short to trim.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Disabled' Command format.
    /// </summary>
    public class Disabled : UCBCommand, iUCBCommand
    {
        public Disabled()
        {
            Completed = false;
            Etx = false;
            Name = "Read Disabled Selections List";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\u0002disabled?\r\n");
        }

        public iUCBResponse GetResult()
        {
            UCBResponse resultObject = null;

            // Waits up to one second; if the wait ends without Completed set, TimedOut is marked
            // and null is returned.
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
                    // A 30-byte reply keeps bytes 10 through 27, 18 in all; fewer than 12 bytes
                    // makes the allocation throw, which ends in the catch with a null result.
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
