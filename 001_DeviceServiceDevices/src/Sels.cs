/*
 * Board command that reads the selection list with a one-second timeout and returns a fixed slice
 * of the reply.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Sels : UCBCommand, iUCBCommand
	{
		public Sels()
		{
			this.Completed = false;
			// With Etx false, the reply may end at CR LF as well as at ETX.
			this.Etx = false;
			this.Name = "Read Selections List";
			this.Timeout = 1000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002sels?\r\n";
		}

		public iUCBResponse GetResult()
		{
			UCBResponse result = null;

			// Waits at most 1000 ms, so a reply arriving later is not seen here.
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
					// Skips 6 leading bytes and the 2 trailing ones, so a 20-byte reply yields
					// bytes 6 to 17, which is 12 bytes; a reply under 8 bytes throws and gives
					// null.
					byte[] dest = new byte[this.response.Length - 8];
					Buffer.BlockCopy(this.response, 6, dest, 0, this.response.Length - 8);

					string reply = Encoding.ASCII.GetString(dest);

					result = new UCBResponse { Response = reply };
				}
				catch (Exception ex)
				{
					logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: { this.Name }");
				}
			}

			return result;
		}
	}
}
