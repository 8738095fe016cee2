/*
 * Polls the machine status and parses the reply, trimmed of 8 leading and 2 trailing bytes, into a
 * StatusResult. Field 0 carries the door flag and the machine status, field 1 the credit in cents,
 * and any later fields are optional values tagged by a letter. Defaults are filled in first, so
 * absent tags leave an empty temperature, unknown health and no events ready.
 */
using System;
using System.Text;
using System.Threading;

namespace DeviceService.Devices
{
	public class Status : UCBCommand, iUCBCommand
	{

		public Status()
		{
			this.Completed = false;
			this.Etx = false;
			this.Name = "Status";
			this.Timeout = 3000;
			this.commandTimeout = new AutoResetEvent(false);
		}

		public override string GetCommand()
		{
			return "\u0002status?\r\n";
		}

		public iUCBResponse GetResult()
		{
			StatusResult result = null;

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
					if (!String.IsNullOrEmpty(arrResult[1]))
					{
						if (!Int32.TryParse(arrResult[1], out availableCredit))
							availableCredit = 0;
					}

					// Field 0 is read by position: a first character of "1" means the door is open
					// and the second character is the machine status; a field 1 of "250" gives
					// Credit 2.50.
					result = new StatusResult
					{
						Response = reply,
						Status = VEUCB.ParseMachineStatus(arrResult[0]?.Substring(1, 1)),
						DoorOpen = arrResult[0]?.Substring(0, 1) == "1",
						Credit = (decimal)availableCredit / 100,
						Temperature = string.Empty,
						HealthStatus = HealthStatus.UNKNOWN,
						EventsReady = false
					};

					// Tags are tested with Contains in the order F, H, S, R, E, so a field holding
					// several of these letters is handled by the first in that order, and fields
					// with none of them are ignored.
					for (int i = 2; i < arrResult.Length; i++)
					{
						if (arrResult[i].Contains("F"))
						{
							// Everything after the tag letter is kept as text, so "F38" gives
							// Temperature "38".
							result.Temperature = arrResult[i]?.Substring(1, arrResult[i].Length - 1);
						}
						else if (arrResult[i].Contains("H"))
						{
							result.HealthStatus = VEUCB.ParseHealthStatus(arrResult[i]?.Substring(1, 1));
						}
						else if (arrResult[i].Contains("S"))
						{
							result.MotionSensorStatus = VEUCB.ParseMotionSensorStatus(arrResult[i]?.Substring(1, 1));
						}
						else if (arrResult[i].Contains("R"))
						{
							// Length alone separates the two R forms: "R" plus one character is a
							// cashless status, and anything longer is kept as a pending selection
							// text, so "R12" gives "12".
							if (arrResult[i].Length == 2)
							{
								result.CashlessStatus = VEUCB.ParseMachineStatus(arrResult[i]?.Substring(1, 1));
							}
							else
							{
								result.CashlessPendingSelection = arrResult[i]?.Substring(1, arrResult[i].Length - 1);
							}

						}
						else if (arrResult[i].Contains("E"))
						{
							// Events count as ready only when the text after the tag is exactly
							// "1".
							result.EventsReady = arrResult[i]?.Substring(1, arrResult[i].Length - 1) == "1";
						}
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

	public class StatusResult : iUCBResponse
	{
		public string Response { get; set; }
		public UCBMachineStatus Status { get; set; }
		public bool DoorOpen { get; set; }
		public decimal Credit { get; set; }
		public MotionSensorStatus MotionSensorStatus { get; set; }
		public UCBMachineStatus CashlessStatus { get; set; }
		public string CashlessPendingSelection { get; set; }
		public string Temperature { get; set; }
		public HealthStatus HealthStatus { get; set; }
		public bool HotForcedProgrammingMode { get; set; }
		public bool EventsReady { get; set; }
	}
}
