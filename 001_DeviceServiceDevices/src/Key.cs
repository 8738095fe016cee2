/*
 * Sends a key request built from its parameters and returns the reply text without its first 9 and
 * last 2 bytes.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Key' Command format.
    /// changes the color of the selection push buttons on machine
    /// </summary>
    public class Key : UCBCommand, iUCBCommand
    {
        public Key(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Key";
            Timeout = 3000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            // objParams is passed as string.Format's argument array, so {0} takes its first
            // element and further elements are ignored; an empty array makes Format throw a
            // FormatException.
            return string.Format("\x02key;{0}\r\n", objParams);
        }

        public iUCBResponse GetResult()
        {
            UCBResponse resultObject = null;

            // Waits up to the 3 seconds set in the constructor before treating the command as
            // timed out.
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
                    // A 20-byte reply keeps the 9 bytes at positions 9 through 17; fewer than 11
                    // bytes throws and yields null through the catch.
                    byte[] result = new byte[response.Length - 11];
                    Buffer.BlockCopy(response, 9, result, 0, response.Length - 11);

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
