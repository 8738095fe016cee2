/*
 * Sends the maximum-credit command with two numeric slots and reports OK only when the reply is
 * exactly STX followed by CR LF, Error for any other reply and null on timeout.
 */
using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'maxcredit' Command format.
    /// sets and reads maxcredit data of machine
    /// </summary>
    public class MaxCredit : UCBCommand, iUCBCommand
    {
        public MaxCredit(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "MaxCredit";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            // Missing values default to 0: {500} sends MAXCREDIT;500;0, {500, 1000} sends
            // MAXCREDIT;500;1000, and an empty array or one of three or more elements sends
            // MAXCREDIT;0;0.
            if (objParams.Length == 2)
            {
                return string.Format("\x02MAXCREDIT;{0};{1}\r\n", objParams);
            } else if (objParams.Length == 1)
            {
                return string.Format("\x02MAXCREDIT;{0};0\r\n", objParams);
            } else
            {
                return string.Format("\x02MAXCREDIT;0;0\r\n", objParams);
            }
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
                    // The reply is compared as a whole, as in the other acknowledgement commands;
                    // any values it returns are not parsed.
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
