/*
 * Board command that writes one setting built from two caller-supplied values, then returns a
 * fixed slice of the board's answer if it comes within one second.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class UcbSetting : UCBCommand, iUCBCommand
	{
		/// <summary>
		/// objParams needs at least two entries for GetCommand; with fewer, String.Format throws.
		/// </summary>
		public UcbSetting(object[] objParams)
		{
			this.objParams = objParams;
			this.Completed = false;
			this.Etx = false;
			this.Name = "Set UCB Setting";
			this.Timeout = 1000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			// The array is passed as the format arguments, so { "X", 5 } becomes STX, then X;5,
			// then CR LF.
			return String.Format("\u0002{0};{1}\r\n", this.objParams);
		}

		public iUCBResponse GetResult()
		{
			UCBResponse result = null;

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
					// Skips 8 leading and 2 trailing bytes, so a 14-byte answer yields 4 bytes; an
					// answer under 10 bytes throws and gives null.
					byte[] dest = new byte[this.response.Length - 10];
					Buffer.BlockCopy(this.response, 8, dest, 0, this.response.Length - 10);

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
