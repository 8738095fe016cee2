/*
 * Sends the escrow command and reduces the reply to OK or Error, depending on whether it is
 * exactly STX followed by CR LF.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Escrow' Command format.
    /// </summary>
    public class Escrow : UCBCommand, iUCBCommand
    {
        public Escrow()
        {
            Completed = false;
            Etx = false;
            Name = "Escrow";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\u0002escrow\r\n");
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
                    // The whole reply is decoded with its framing, so the comparison below can
                    // match STX plus CR LF.
                    string strResult = System.Text.Encoding.ASCII.GetString(response);

                    // Only that exact three-byte reply counts as OK; any payload, extra byte or
                    // other line ending gives Error.
                    resultObject = new UCBResponse()
                    {
                        Response = (strResult == "\x02\r\n") ? "OK" : "Error"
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
