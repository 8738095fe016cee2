/*
 * Asks for the current cash and cashless funds and parses the reply, trimmed of 8 leading and 2
 * trailing bytes, as two semicolon-separated amounts in cents converted to decimal currency units.
 */
using System;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Funds' Command format.
    /// reads funds data from machine
    /// </summary>
    public class Funds : UCBCommand, iUCBCommand
    {
        public Funds()
        {
            Completed = false;
            Etx = false;
            Name = "Get Funds";
            Timeout = 15000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\u0002Funds?\r\n");
        }

        public iUCBResponse GetResult()
        {
            FundsResult resultObject = null;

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
                    byte[] result = new byte[response.Length - 10];
                    Buffer.BlockCopy(response, 8, result, 0, response.Length - 10);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);

                    // Field 0 is cash and field 1 cashless, both in cents: a payload "150;2000"
                    // gives Cash 1.50 and Cashless 20.00.
                    string[] fundArray = strResult.Split(';');

                    int cashFund = 0;
                    // An empty or non-numeric field ends up as 0; a payload with no semicolon has
                    // no field 1, so the index throws, the catch logs it and null is returned.
                    if (!string.IsNullOrEmpty(fundArray[0]) && !Int32.TryParse(fundArray[0], out cashFund))
                    {
                        cashFund = 0;
                    }

                    int cashlessFund = 0;
                    if (!string.IsNullOrEmpty(fundArray[1]) && !Int32.TryParse(fundArray[1], out cashlessFund))
                    {
                        cashlessFund = 0;
                    }
                        
                    // Dividing by 100m keeps the arithmetic in decimal, so cent amounts convert
                    // exactly.
                    resultObject = new FundsResult
                    {
                        Response = strResult,
                        Cash = cashFund / 100m,
                        Cashless = cashlessFund / 100m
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

    public class FundsResult : iUCBResponse
    {
        public string Response { get; set; }
        public decimal Cash { get; set; }
        public decimal Cashless { get; set; }
    }
}
