/*
 * Board command that asks which slave machines are present, waits up to one second, and turns the
 * reply's digits into three flags. The digits are read from a fixed slice of the raw reply after
 * trimming.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Slaves : UCBCommand, iUCBCommand
	{
		public Slaves()
		{
			this.Completed = false;
			this.Etx = false;
			this.Name = "Read Slave Machine List";
			this.Timeout = 1000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002slaves?\r\n";
		}

		public iUCBResponse GetResult()
		{
			SlaveResult result = null;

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
					// Holds one flag per slave; a character missing from the reply leaves its flag
					// false.
					bool[] resultFlags = new bool[3];

					// Skips 8 leading and 2 trailing bytes, so a 13-byte reply leaves 3 bytes
					// taken from offset 8.
					byte[] dest = new byte[this.response.Length - 10];
					Buffer.BlockCopy(this.response, 8, dest, 0, this.response.Length - 10);

					string reply = Encoding.ASCII.GetString(dest);
					reply = reply.Trim();

					// Each character '1' sets the matching flag, so "101" gives true, false, true;
					// more than three characters throws inside the try, and null is returned.
					for (int i = 0; i < reply.Length; i++)
					{
						resultFlags[i] = reply[i] == '1';
					}

					// SlaveResult keeps the trimmed text in Response next to the flags.
					result = new SlaveResult
					{
						SlaveMachine1 = resultFlags[0],
						SlaveMachine2 = resultFlags[1],
						SlaveMachine3 = resultFlags[2],
						Response = reply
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
}
