/*
 * Board command that reads the selection and price list, waits up to 20 seconds, and returns the
 * reply with its first and last byte and any inner STX removed.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class ReadSelectionPrices : UCBCommand, iUCBCommand
	{
		/// <summary>
		/// Holds the last decoded reply text with STX bytes still included; only GetResult writes
		/// it.
		/// </summary>
		private string strResult = String.Empty;

		public ReadSelectionPrices()
		{
			this.Completed = false;
			// With Etx true, only a chunk ending in ETX completes the reply in VEUCB.
			this.Etx = true;
			this.Name = "Read Selections and Prices";
			this.Timeout = 20000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002read?sel.\r\n";
		}

		public iUCBResponse GetResult()
		{
			UCBResponse result = null;

			// Returns early once SetResponse has the reply; otherwise it gives up after 20000 ms
			// and returns null.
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
					// Keeps everything but the first and last byte, so a 12-byte reply gives 10
					// bytes; a reply under 2 bytes throws and gives null.
					byte[] dest = new byte[this.response.Length - 2];
					Buffer.BlockCopy(this.response, 1, dest, 0, this.response.Length - 2);

					strResult = Encoding.ASCII.GetString(dest);

					result = new UCBResponse { Response = strResult.Replace("\u0002", String.Empty) };
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while running UCB command: { this.Name }");
				}
			}

			return result;
		}
	}
}
