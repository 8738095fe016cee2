using System;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Price' Command format.
    /// reads price data from machine
    /// </summary>
    public class Price : UCBCommand, iUCBCommand
    {
        public Price(object[] objParams)
        {
            this.objParams = objParams;
            Completed = false;
            Etx = false;
            Name = "Price";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            logger.Info($"price cmd: \x02price;{objParams[0]}\r\n");
            // The frame is built by interpolation, so braces inside the parameter reach
            // string.Format as format items and can throw.
            return string.Format($"\x02price;{objParams[0]}\r\n");
        }

        public iUCBResponse GetResult()
        {
            PriceResult resultObject = null;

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
                    // Drops a 31-byte header and a 2-byte trailer; the payload is
                    // status;amount;discount;credit with money in cents.
                    byte[] result = new byte[response.Length - 33];
                    Buffer.BlockCopy(response, 31, result, 0, response.Length - 33);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);
                    logger.Info($"price result: {strResult}");

                    string[] priceArray = strResult.Split(';');

                    // Scan through the price for a valid response state

                    PriceResult priceResult = default;

                    // set loop controller to max to start and then set to valid when failed
                    int attempts = 3;

                    // An unknown lowercase status sets attempts to 0, so the loop never runs and
                    // null is returned; the retry branch below is therefore never reached.
                    if (Enum.IsDefined(typeof(UCBMachineStatus), priceArray[0].ToLower()) == false)
                    {
                        attempts = 0;
                    }

                    int strikes = 0;

                    // priceArray is not refreshed from the resubmitted reply, so a retry would see
                    // the same status every time.
                    while (priceResult is null && strikes < attempts) 
                    {
                        if (Enum.IsDefined(typeof(UCBMachineStatus), priceArray[0].ToLower()))
                        {
                            int amount = 0;
                            if (!string.IsNullOrEmpty(priceArray[1]) && !Int32.TryParse(priceArray[1], out amount))
                            {
                                amount = 0;
                            }

                            int discountOffer = 0;
                            if (!string.IsNullOrEmpty(priceArray[2]) && !int.TryParse(priceArray[2], out discountOffer))
                            {
                                discountOffer = 0;
                            }

                            int credit = 0;
                            if (!string.IsNullOrEmpty(priceArray[3]) && !Int32.TryParse(priceArray[3], out credit))
                            {
                                credit = 0;
                            }                            

                            // Cents become currency units: "idle;150;120;200" gives Amount 1.50,
                            // Discounted 1.20, Credit 2.00.
                            priceResult = new PriceResult
                            {
                                Response = strResult,
                                Status = (UCBMachineStatus)Enum.Parse(typeof(UCBMachineStatus), priceArray[0].ToLower()),
                                Amount = ((decimal)amount / 100m),
                                Discounted = ((decimal)discountOffer / 100m),
                                Credit = ((decimal)credit / 100m)
                            };

                            break;    

                        } else
                        {
                            // Ensure no infinite loop in support of rattle pattern failure after X attempts
                            strikes++;

                            // Since strikes must exceed attempts, one extra pass runs before the
                            // SUSPENDED result is returned.
                            if (strikes > attempts)
                            {
                                // previously timed out return null
                                // now consider device suspended
                                logger.Info($"price command reached max attempt count with no status response, considering device suspended");

                                return new PriceResult()
                                {
                                    Status = UCBMachineStatus.SUSPENDED
                                };
                            }
                            
                            // if invalid status give machine time to process
                            // rudimentary regeneration of expected response
                            // route through UCB device to retry command submit
                            System.Threading.Thread.Sleep(200);

                            logger.Info($"{Name} received invalid status {priceArray[0]}, retrieving again");
                            SubmitCommand(this);

                        }
                        
                    }

                    // null when no valid state was received
                    return priceResult;
                    
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }

            return resultObject;
        }
    }

    public class PriceResult : iUCBResponse
    {
        public string Response { get; set; }
        public decimal Amount { get; set; }
        public decimal Discounted { get; set; }
        public UCBMachineStatus Status { get; set; }
        public decimal Credit { get; set; }
    }
}
