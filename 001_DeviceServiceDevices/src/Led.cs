/*
 * Sends an LED request built from the first element of its parameters and reports OK only when the
 * reply is exactly STX followed by CR LF, Error for any other reply, and null on timeout.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Led' Command format.
    /// changes LED colors of machine
    /// </summary>
    public class Led : UCBCommand, iUCBCommand
    {
        public Led(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "LED";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            // As with the key command, only the first element of objParams fills {0}.
            return string.Format("\x02LED;{0}\r\n", objParams);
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
                    // The full reply, framing included, is decoded so it can be matched exactly
                    // against STX plus CR LF; nothing else is read from it.
                    string strResult = System.Text.Encoding.ASCII.GetString(response);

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
