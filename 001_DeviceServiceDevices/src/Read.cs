/*
 * Board command that asks for the settings readout, waits up to 20 seconds, and returns the reply
 * text with its framing bytes removed.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Read : UCBCommand, iUCBCommand
	{

		public Read()
		{
			this.Completed = false;
			// With Etx true, VEUCB treats the reply as finished only when a chunk ends with ETX,
			// not at CR LF, so a readout is gathered until its ETX.
			this.Etx = true;
			this.Name = "Read Settings";
			this.Timeout = 20000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002read?\r\n";
		}

		public iUCBResponse GetResult()
		{
			UCBResponse result = null;

			// Returns early once SetResponse stores the reply; if no reply arrives within 20000
			// ms, Completed stays false and null is returned.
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
					// Drops the first and last byte, so a 10-byte reply keeps bytes 1 to 8; a
					// reply shorter than 2 bytes throws here and null is returned.
					byte[] dest = new byte[this.response.Length - 2];
					Buffer.BlockCopy(this.response, 1, dest, 0, this.response.Length - 2);

					string reply = Encoding.ASCII.GetString(dest);

					// Any STX bytes still inside the text are removed.
					result = new UCBResponse { Response = reply.Replace("\u0002", String.Empty) };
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
