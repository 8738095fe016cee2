using System;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'sell' Command format.
    /// submits sell command to machine
    /// </summary>
    public class Sell : UCBCommand, iUCBCommand
    {
        public Sell(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Sell";
            // A sale waits up to 20 s, then gets one more 1.8 s grace wait below before giving up.
            Timeout = 20000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format($"\x02sell;{objParams[0]}\r\n");
        }

        public iUCBResponse GetResult()
        {
            SellResult resultObject = null;

            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;

                logger.Error($"{Name} Command Timed Out - trying again...");
                //get result again immediately
                commandTimeout.WaitOne(1800);
                if (!Completed)
                {
                    logger.Error($"{Name} Internal retry failed, ending command");
                }
                else
                {
                    //within second timeout so build response
                    try
                    {
                        // Drops a 35-byte header and a 2-byte trailer; the payload is
                        // status;credit[;secondary status], with credit in cents.
                        byte[] result = new byte[response.Length - 37];
                        Buffer.BlockCopy(response, 35, result, 0, response.Length - 37);

                        string strResult = System.Text.Encoding.ASCII.GetString(result);

                        string[] sellArray = strResult.Split(';');

                        int credit = 0;
                        if (!string.IsNullOrEmpty(sellArray[1]) && !Int32.TryParse(sellArray[1], out credit))
                        {
                            credit = 0;
                        }

                        // sellArray[2] throws when only two fields arrive, so in this path a
                        // two-field reply is logged as an error and gives null.
                        logger.Info($"Sell data parsed: {sellArray[0]} | {((decimal)credit / 100m).ToString("C")} | {sellArray[2]}");

                        resultObject = new SellResult
                        {
                            Response = strResult,
                            //temporary workaround until accepted selections occur while a secondary event occurs concurrently
                            Status = (sellArray.Length > 2) ? UCBMachineStatus.VEND_WAIT : Enum.Parse<UCBMachineStatus>(sellArray[0].ToUpper()),                            
                            Credit = ((decimal)credit / 100m),
                            SecondaryStatus = (sellArray.Length > 2) ? Enum.Parse<UCBMachineStatus>(sellArray[2]) : UCBMachineStatus.IDLE
                        };
                    }
                    catch (Exception ex)
                    {
                        logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                    }
                }
            }
            else
            {
                
                try
                {
                    byte[] result = new byte[response.Length - 37];
                    Buffer.BlockCopy(response, 35, result, 0, response.Length - 37);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);

                    string[] sellArray = strResult.Split(';');

                    int credit = 0;
                    if (!string.IsNullOrEmpty(sellArray[1]) && !Int32.TryParse(sellArray[1], out credit))
                    {
                        credit = 0;
                    }

                    resultObject = new SellResult
                    {
                        Response = strResult,
                        //temporary workaround until accepted selections occur while a secondary event occurs concurrently
                        Status = (sellArray.Length > 2) ? UCBMachineStatus.VEND_WAIT : Enum.Parse<UCBMachineStatus>(sellArray[0].ToUpper()),
                        Credit = ((decimal)credit / 100m),
                        SecondaryStatus = (sellArray.Length > 2) ? Enum.Parse<UCBMachineStatus>(sellArray[2]) : UCBMachineStatus.IDLE
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }

            // The null-conditional keeps this log line from throwing when parsing failed or the
            // call timed out.
            logger.Info($"Sell response string: {resultObject?.Response}");

            return resultObject;
        }
    }

    public class SellResult : iUCBResponse
    {
        public string Response { get; set; }
        public UCBMachineStatus Status { get; set; }
        public decimal Credit { get; set; }
        public UCBMachineStatus SecondaryStatus { get; set; }
    }
}
