/*
 * Builds the DEX read request and, once a reply has been stored, turns it into text by dropping
 * its first and last byte.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Dex' Command format.
    /// Reads Dex metering data of machine
    /// </summary>
    public class Dex : UCBCommand, iUCBCommand
    {
        public Dex()
        {
            Completed = false;
            Etx = true;
            Name = "Read DEX";
            // Allows up to 60 seconds for the reply, far longer than the one second most commands
            // here use.
            Timeout = 60000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            // The STX control character, DEX?, then CR LF; string.Format with no arguments returns
            // the text unchanged.
            return string.Format("\u0002DEX?\r\n");
        }

        public iUCBResponse GetResult()
        {
            UCBResponse resultObject = null;

            // Blocks up to Timeout ms; an AutoResetEvent signal releases this one wait and then
            // resets itself.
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
                    // A 100-byte reply yields 98 bytes; a reply under 2 bytes makes the array size
                    // negative, which the catch logs before null is returned.
                    byte[] result = new byte[response.Length - 2];
                    Buffer.BlockCopy(response, 1, result, 0, response.Length - 2);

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
