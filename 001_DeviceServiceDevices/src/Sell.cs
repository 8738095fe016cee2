/*
 * Sends a sell request for a selection, optionally with a price, and follows the machine's replies
 * until one carries a final status. Each reply passed to SetResponse is logged and raised through
 * SellStatusChanged; only a final status marks the command complete and releases GetResult, which
 * then parses status, credit and an optional secondary status from the last stored reply. The
 * caller waits up to 45 seconds in all.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Sell : UCBCommand, iUCBCommand
	{
		
		/// <summary>
		/// Raised synchronously for each reply, intermediate or final, with its parsed status.
		/// </summary>
		public event EventHandler<UCBMachineStatus> SellStatusChanged;

		public Sell(object[] objParams)
		{
			this.objParams = objParams;
			this.Completed = false;
			this.Etx = false;
			this.Name = "Sell";
			this.Timeout = 45000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			// Two or more parameters send selection and price, and only the first two fill the
			// format; one parameter sends the selection alone.
			if (this.objParams.Length > 1)
			{
				return String.Format("\u0002sell;{0};{1}\r\n", this.objParams);
			}
			else
			{
				return String.Format("\u0002sell;{0}\r\n", this.objParams);
			}
		}

		public override bool SetResponse(byte[] response)
		{
			bool result = false;

			// Statuses that end the sale; a reply that parses as UNKNOWN also completes the
			// command instead of waiting out the timeout.
			UCBMachineStatus[] finalStatus = { 
				UCBMachineStatus.SELECTION_OK,
				UCBMachineStatus.SELECTION_FAILED,
				UCBMachineStatus.SELECTION_LOCKED,
				UCBMachineStatus.SELECTION_NOT_AVAILABLE,
				UCBMachineStatus.SELECTION_ISUFFICIENT_FUNDS,
				UCBMachineStatus.UNKNOWN };

			// Stored before the status check, so each reply overwrites the previous one and
			// GetResult parses whichever was stored last.
			this.response = response;

			var replyText = Encoding.ASCII.GetString(response);
			var selectionAndPrice = this.objParams.Length == 2 ? String.Format("Selection:{0} Price:{1}", this.objParams) : String.Format("Selection: {0} Price: Default", this.objParams);
			// The status character sits at index 9 of the raw reply; a reply of 9 characters or
			// fewer makes Substring throw out of this method to its caller.
			UCBMachineStatus status = VEUCB.ParseMachineStatus(replyText.Substring(9, 1));

			logger.Info(status.ToString() + " - " + selectionAndPrice);

			// Subscribers run before the completion signal, so they see a final status before
			// GetResult wakes.
			if (this.SellStatusChanged != null)
				this.SellStatusChanged(this, status);

			if (finalStatus.Contains(status))
			{
				this.Completed = true;
				// Completed is set before the signal because the waiting GetResult checks it as
				// soon as it wakes.
				this.commandTimeout.Set();
				result = true;
			}

			// false means the status was not final and the sale is still in progress.
			return result;
		}

		public iUCBResponse GetResult()
		{
			SellResult result = null;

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
					byte[] dest = new byte[this.response.Length - 10];
					Buffer.BlockCopy(this.response, 8, dest, 0, this.response.Length - 10);

					string reply = Encoding.ASCII.GetString(dest);

					string[] arrResult = reply.Split(';');

					var availableCredit = 0;
					// Field 0 holds the status in its second character and field 1 the credit in
					// cents, so a field 1 of "250" gives Credit 2.50.
					if (!String.IsNullOrEmpty(arrResult[1]))
					{
						if (!Int32.TryParse(arrResult[1], out availableCredit))
							availableCredit = 0;
					}

					result = new SellResult
					{
						Status = VEUCB.ParseMachineStatus(arrResult[0]?.Substring(1, 1)),
						Credit = (decimal)availableCredit / 100,
					};

					// The secondary status field is optional.
					if (arrResult.Length > 2 && arrResult[2].Contains("S"))
					{
						result.SecondaryStatus = VEUCB.ParseMachineStatus(arrResult[2]?.Substring(1, 1));
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: { this.Name }");
				}
			}

			return result;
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
