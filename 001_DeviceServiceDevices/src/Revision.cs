/*
 * Requests the software revision, skips 5 leading bytes and removes the last 2 characters, then
 * splits the text on hyphens into a machine ID and a firmware release.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Revision : UCBCommand, iUCBCommand
	{

		public Revision()
		{
			this.Completed = false;
			this.Etx = false;
			this.Name = "Read Software Revision";
			this.Timeout = 1000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002REV?\r\n";
		}

		public iUCBResponse GetResult()
		{
			RevisionResult result = null;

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
					// A reply of 5 bytes or fewer gives null without any log entry.
					if (this.response.Length > 5)
					{
						byte[] dest = new byte[this.response.Length - 5];
						Buffer.BlockCopy(this.response, 5, dest, 0, this.response.Length - 5);

						string reply = Encoding.ASCII.GetString(dest);

						reply = reply.Remove(reply.Length - 2);

						// The last hyphen part is the firmware release and the rest are joined
						// with spaces: "AB-12-3.4" gives MachineId "AB 12" and FirmwareRelease
						// "3.4"; with no hyphen MachineId is empty.
						string[] parts = reply.Split('-');

						result = new RevisionResult
						{
							Response = reply,
							MachineId = String.Join(' ', parts.SkipLast(1).ToArray()),
							FirmwareRelease = parts.Last()
						};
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

	public class RevisionResult : iUCBResponse
	{
		public string Response { get; set; }
		public string MachineId { get; set; }
		public string FirmwareRelease { get; set; }
	}
}
