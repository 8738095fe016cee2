/*
 * Asks the price of the selection given as its first parameter and parses the reply, trimmed of 7
 * leading and 2 trailing bytes, into amount, discounted amount, machine status and available
 * credit.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Price : UCBCommand, iUCBCommand
	{

		public Price(object[] objParams)
		{
			this.objParams = objParams;
			this.Completed = false;
			this.Etx = false;
			this.Name = "Read Selection Price";
			this.Timeout = 1000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			// Only objParams[0] is used, placed straight after price? with no separator.
			return String.Format("\u0002price?{0}\r\n", this.objParams);
		}

		public iUCBResponse GetResult()
		{
			PriceResult result = null;

			this.commandTimeout.WaitOne(this.Timeout);

			if (!this.Completed)
			{
				this.TimedOut = true;
				logger.Error(this.Name + " Command Timed Out - return null");
			}
			else
			{
				try
				{
					byte[] dest = new byte[this.response.Length - 9];
					Buffer.BlockCopy(this.response, 7, dest, 0, this.response.Length - 9);

					string reply = Encoding.ASCII.GetString(dest);

					// Fields 0, 1 and 3 are amount, discounted amount and credit in cents, and
					// field 2 is a status token whose second character is parsed; fields
					// "150;120;<token>;500" give Amount 1.50, Discounted 1.20 and Credit 5.00.
					string[] arrResult = reply.Split(';');

					var amountCents = 0;
					// An empty or non-numeric amount counts as 0; fewer than four fields make an
					// index throw, and the catch leaves the result null.
					if (!String.IsNullOrEmpty(arrResult[0]))
					{
						if (!Int32.TryParse(arrResult[0], out amountCents))
							amountCents = 0;
					}

					var discountedCents = 0;
					if (!String.IsNullOrEmpty(arrResult[1]))
					{
						if (!Int32.TryParse(arrResult[1], out discountedCents))
							discountedCents = 0;
					}


					var availableCredit = 0;
					if (!String.IsNullOrEmpty(arrResult[3]))
					{
						if (!Int32.TryParse(arrResult[3], out availableCredit))
							availableCredit = 0;
					}

					// A status token shorter than two characters makes Substring throw, which also
					// ends in a null result.
					result = new PriceResult
					{
						Response = reply,
						Amount = (decimal)amountCents / 100,
						Discounted = (decimal)discountedCents / 100,
						Credit = (decimal)availableCredit / 100,
						Status = VEUCB.ParseMachineStatus(arrResult[2]?.Substring(1, 1))

					};
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: { this.Name }");
				}
			}

			return result;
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
