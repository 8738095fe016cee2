/*
 * Drives a serial-attached control board. Start loads configuration, and FindUCB lists candidate
 * ports. TryPorts then probes each port with a synchronous Status command until one reports READY
 * or READY_EXACT_CHANGE. That port is reopened with the DataReceived handler, and a long-running
 * CommandRunner drains commandQueue one command at a time through ExecuteCommand. Callers use
 * SubmitCommand, which enqueues and then blocks in the command's GetResult, while responseComplete
 * assembles incoming chunks in buffer and hands finished replies to CurrentCommand.SetResponse.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using Venture2020.Configuration;

namespace DeviceService.Devices
{
	public class VEUCB : iUCB, iDevice
	{

		private SerialPort sp;
		private const string deviceName = "Venture Serial Port";
		private Venture2020Configuration configuration;
		private string msg;


		/// <summary>
		/// Serial settings used for every probe: 9600 baud, 8 data bits, no parity and one stop
		/// bit.
		/// </summary>
		public const int DefaultBaudRate = 9600;
		public const int DefaultDataBits = 8;
		public const Parity DefaultParity = Parity.None;
		public const StopBits DefaultStopBits = StopBits.One;

		/// <summary>
		/// The command awaiting a reply; while it is null, arriving data is logged as unsolicited.
		/// </summary>
		public iUCBCommand CurrentCommand;

		/// <summary>
		/// Replies start with STX and end with ETX or, for commands with Etx false, with CR LF.
		/// </summary>
		public const byte STX = 0x02;       /* Start of Text */
		public const byte ETX = 0x03;       /* End of Text */

		public const byte CR = 13;
		public const byte LF = 10;

		public bool Available { get; private set; }

		private string serialPort = String.Empty;
		private string testedPort = String.Empty;
		/// <summary>
		/// Reply bytes gathered so far for CurrentCommand; cleared before each command and after
		/// each delivery.
		/// </summary>
		private byte[] buffer;
		/// <summary>
		/// Start of a following reply that was split off a chunk; it becomes buffer when the next
		/// chunk arrives.
		/// </summary>
		private byte[] temp;
		/// <summary>
		/// Filled by SubmitCommand and drained by CommandRunner, both under its lock.
		/// </summary>
		private Queue<iUCBCommand> commandQueue;
		private bool commandComplete;
		/// <summary>
		/// Set when a reply reaches CurrentCommand; ExecuteCommand waits on it.
		/// </summary>
		private AutoResetEvent commandTimeout;
		/// <summary>
		/// Cancelled by Stop, which ends CommandRunner.
		/// </summary>
		private CancellationTokenSource cts;
		/// <summary>
		/// Limits port probing to 60 seconds.
		/// </summary>
		private CancellationTokenSource tpCTS;
		private TaskScheduler scheduler;
		private Task commandRunner;
		private string message = String.Empty;
		private List<string> ports;

		private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("UCB");


		public VEUCB()
		{
			this.Available = false;
		}

		/// <summary>
		/// The configuration is loaded before probing because ExecuteCommand and the data handler
		/// read its VerboseLoggingEnable. FindUCB is async void, so Start returns before probing
		/// ends, and Available stays false until a port answers.
		/// </summary>
		public void Start()
		{
			Console.WriteLine("VEUCB started . . . looking for UCB");

			configuration = new Venture2020Configuration().LoadFromDB();

			FindUCB();
		}

		public void Stop()
		{
			if (this.sp != null)
			{
				// The handler is removed first so no data is processed while the port shuts down.
				this.sp.DataReceived -= this.SerialPort_DataReceived;

				if (this.sp.IsOpen)
				{
					try
					{
						// Cancelling ends CommandRunner at its next 100 ms wait.
						this.cts?.Cancel();

						sp?.Close();

						sp?.Dispose();

						logger.Info("The Venture Serial Port was successfully stopped");

						Console.WriteLine("The Venture Serial Port was successfully stopped");
					}
					catch (UnauthorizedAccessException ex)
					{
						logger.Error(ex, "An error has occurred attempting to close the Venture Serial Port on port: " + this.serialPort);

						Console.WriteLine("An error has occurred attempting to close the Venture Serial Port on port: " + this.serialPort);
					}
					catch (Exception ex)
					{
						logger.Error(ex, "An unhandled exception has occurred while attempting to Stop the Venture Serial Port");

						Console.WriteLine("An unhandled exception has occurred while attempting to Stop the Venture Serial Port");
					}
				}
			}

			// Reset whether or not the port was open and whether or not it closed without error.
			this.Available = false;
		}

		public bool Status()
		{
			return this.Available;
		}

		/// <summary>
		/// Builds the candidate port list, then runs TryPorts on the default scheduler. Exceptions
		/// while listing are logged, and probing goes on with whatever ports were gathered.
		/// </summary>
		private async void FindUCB()
		{
			this.ports = new List<string>();
			
			this.tpCTS = new CancellationTokenSource();

			this.scheduler = TaskScheduler.Default;
			
			try
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				{
					ports = new List<string>();
					
					var physicalPorts = SerialPort.GetPortNames().ToList(); //get physical ports

					// Kernel log lines that name ttyU devices, with GSM lines left out, point to
					// USB serial adapters.
					var dmesgPorts = ShellHelper.Bash("dmesg | grep -wv GSM | grep ttyU"); //get usb added ports

					if (!string.IsNullOrEmpty(dmesgPorts))
					{
						// Takes the text from the last "tty", so a line ending in "ttyUSB0" gives
						// "ttyUSB0", and matches it against the system port names. The adapter is
						// added first so it is probed before the physical ports.
						var lastPort = dmesgPorts.Substring(dmesgPorts.LastIndexOf("tty"));

						//Attempt to get USB device port in std port list
						var port = physicalPorts.Where(x => x.Contains(lastPort.Trim())).FirstOrDefault();

						if (!String.IsNullOrEmpty(port))
						{
							Console.WriteLine("found attached USB to Serial adapter on port: " + port);
							ports.Add(port);
						}
					}

					//Get physical Port
					foreach (string port in physicalPorts.Where(x => x.Contains("ttyS")))
					{
						Console.WriteLine("Found Physical Port: " + port); 
						ports.Add(port);
					}	
					
				}
				else
				{
					// On other systems, every port name is probed in sorted order.
					ports = SerialPort.GetPortNames().ToList();
					ports.Sort();
				}
	

				if (ports.Count > 0)
				{
					Console.WriteLine($"found {ports.Count} com ports: {String.Join(",", ports)}");
					logger.Info($"found {ports.Count} com ports: {String.Join(",", ports)}");
				}
				else
				{

					Console.WriteLine("No USB com ports found!");
					logger.Info("No USB com ports found!");
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("An exception was thrown while attempting to get serial ports - " + ex.Message);
				logger.Error(ex, "An exception was thrown while attempting to get serial ports");
			}

			
			// The token is only given to StartNew, which honours it only before TryPorts begins;
			// TryPorts itself does not check it.
			this.tpCTS.CancelAfter(60000);

			await Task.Factory.StartNew(TryPorts, tpCTS.Token, TaskCreationOptions.None, scheduler);

			this.tpCTS?.Cancel();
			this.tpCTS?.Dispose();
		}

		/// <summary>
		/// Probes each candidate port in order until one answers a Status command with a ready
		/// state. It then reopens that port for event-driven use and starts CommandRunner.
		/// </summary>
		private void TryPorts()
		{

			foreach (string port in this.ports)
			{
				// One SerialPort is reused across ports by renaming it, which needs it to be
				// closed first.
				if (this.sp != null && this.sp.IsOpen)
				{
					this.sp.Close();
				}

				if (this.sp == null)
				{
					// The 5-second read and write timeouts bound the probe of a silent port;
					// ReadLine then throws TimeoutException.
					this.sp = new SerialPort(port, VEUCB.DefaultBaudRate, VEUCB.DefaultParity, VEUCB.DefaultDataBits, VEUCB.DefaultStopBits)
					{
						RtsEnable = true,
						DtrEnable = true,
						WriteTimeout = 5000,
						ReadTimeout = 5000
					};
				}
				else
				{
					this.sp.PortName = port;
				}


				try
				{
					testedPort = port;

					var status = new Status();

					string cmd = status.GetCommand();

					sp.Open();

					sp.Write(Encoding.ASCII.GetBytes(cmd), 0, cmd.Length);

					// Reads synchronously, because DataReceived is not attached until a board is
					// found.
					message = sp.ReadLine();

					var bytes = Encoding.UTF8.GetBytes(message).ToList();

					// ReadLine drops the newline, so LF is added back before the bytes are given
					// to the command.
					bytes.Add(LF);

					status.SetResponse(bytes.ToArray());

					var result = (StatusResult)status.GetResult();

					// Closed even on success; the port is reopened below with the handler
					// attached.
					sp.Close();

					// Any other status moves the loop on to the next port.
					if ((result.Status == UCBMachineStatus.READY) || (result.Status == UCBMachineStatus.READY_EXACT_CHANGE))
					{
						this.Available = true;

						Console.WriteLine("*******************************************************************************");
						Console.WriteLine("");
						Console.WriteLine("                    UCB FOUND ON PORT " + testedPort);
						Console.WriteLine("");
						Console.WriteLine("*******************************************************************************");
						logger.Info("UCB Found on port " + testedPort);

						this.serialPort = testedPort;

						break;
					}
				}
				catch (Exception ex)
				{
					if (this.sp != null && this.sp.IsOpen)
					{
						this.sp.Close();
					}

					// Set to null so the next port gets a fresh SerialPort.
					this.sp = null;

					if (ex is TimeoutException)
					{
						Console.WriteLine("Timeout occurred on port " + testedPort);
						
						logger.Error(ex, "A timeout was thrown while attempting to find the UCB");

					}
					else
					{
						logger.Error(ex, "An exception was thrown while attempting to find the UCB");
					}
				}
			}

			// The queue and the event are created only here, so SubmitCommand and ExecuteCommand
			// depend on a board having been found.
			if (Available)
			{
				this.cts = new CancellationTokenSource();

				this.commandQueue = new Queue<iUCBCommand>();

				this.commandTimeout = new AutoResetEvent(false);

				this.sp.DataReceived += this.SerialPort_DataReceived;

				if (!sp.IsOpen)
				{
					try
					{
						this.sp.Open();

						// LongRunning gives the polling loop its own thread instead of holding a
						// pool thread.
						this.commandRunner = new Task(x =>
						{
							CommandRunner();

						}, cts.Token, TaskCreationOptions.LongRunning);

						this.commandRunner.Start();
					}
					catch (UnauthorizedAccessException ex)
					{
						logger.Error(ex, "An error has occurred attempting to open the Venture Serial Port on port: " + this.serialPort);
					}
					catch (Exception ex)
					{
						logger.Error(ex, "An unhandled exception has occurred while attemting to Start the Venture Serial Port");
					}
				}

			}
			else
			{

				Console.WriteLine("UCB NOT FOUND!");
				logger.Warn("UCB NOT FOUND!");

			}

		}

		/// <summary>
		/// Polls every 100 ms and sends one queued command at a time. ExecuteCommand blocks this
		/// thread until the reply arrives or 45 seconds pass, so commands never overlap. The
		/// token's wait handle also returns at once when Stop cancels.
		/// </summary>
		private void CommandRunner()
		{
			while (!this.cts.IsCancellationRequested)
			{
				if (this.commandQueue.Count > 0)
				{
					if ((this.CurrentCommand == null) || (this.commandComplete))
					{
						iUCBCommand command;

						// Callers enqueue on their own threads, so the queue is only touched under
						// its lock.
						lock (this.commandQueue)
						{
							command = this.commandQueue.Dequeue();
						}

						ExecuteCommand(command);
					}
				}

				this.cts.Token.WaitHandle.WaitOne(100);
			}
		}

		public void ExecuteCommand(iUCBCommand command)
		{

			if (command != null)
			{

				// Drops any partial reply so it cannot prefix this command's reply.
				this.buffer = null;

				// Set before writing so the data handler routes the reply to this command.
				this.CurrentCommand = command;

				var processCommand = this.CurrentCommand.GetCommand();

				if (this.configuration.VerboseLoggingEnable)
					logger.Info("UCB received Command " + processCommand.Replace("\u0002", "STX").Replace("\r\n", "CR/LF\r\n"));

				// Reset before the write so an earlier signal cannot end this wait at once.
				this.commandTimeout.Reset();

				this.sp.Write(Encoding.ASCII.GetBytes(processCommand), 0, processCommand.Length);

				// Released by the data handler. The 45-second limit does not depend on the
				// command's own Timeout, so a command like Sels may already have returned null
				// from GetResult after 1000 ms while this still waits.
				this.commandTimeout.WaitOne(45000);

				// From here on, late bytes for this command are logged as unsolicited.
				this.CurrentCommand = null;
			}
		}

		private void SerialPort_DataReceived(Object sender, SerialDataReceivedEventArgs e)
		{
			try
			{
				// Each DataReceived call gives whatever has arrived, which may be part of a reply
				// or span two replies.
				string response = sp.ReadExisting();
				byte[] output = Encoding.ASCII.GetBytes(response);

				if (output.Length != 0)
				{

					// Only data for a current command is assembled. When the reply completes, the
					// whole buffer goes to the command, which wakes its GetResult, and the event
					// releases ExecuteCommand.
					if ((this.CurrentCommand != null) && (responseComplete(output, this.CurrentCommand.Etx)))
					{

						if (this.configuration.VerboseLoggingEnable)
						{
							this.msg = Encoding.ASCII.GetString(this.buffer);

							logger.Info("UCB Command Response:\r\n " + this.msg.Replace("\u0002", "STX").Replace("\r\n", "CR/LF\r\n"));
						}

						if (this.CurrentCommand.SetResponse(this.buffer))
						{
							this.commandTimeout.Set();
						}

						// buffer is cleared, while any split-off start held in temp waits for the
						// next chunk.
						this.buffer = null;
					}
					else if (this.CurrentCommand == null)
					{
						var unsolicitedResponse = Encoding.ASCII.GetString(output);

						logger.Warn("Unsolicited message received " + unsolicitedResponse);
					}
				}
				else
				{
					logger.Warn($"UCB - empty message received from serial port");
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred with the Venture Serial Port while receiving data from controlboard");
			}
		}

		/// <summary>
		/// Adds one chunk to buffer and reports whether a reply is now whole. The cases are checked
		/// in order: a chunk that is a full framed reply; a chunk that starts a reply with nothing
		/// buffered; for non-Etx commands, a chunk holding the end of this reply and the start of
		/// the next; a chunk ending with the terminator; and otherwise a middle chunk that is
		/// simply appended.
		/// </summary>
		private bool responseComplete(byte[] message, bool etx = false)
		{
			bool result = false;

			try
			{
				// A carried-over start of a reply replaces buffer, which was cleared after the
				// previous delivery.
				if (this.temp != null)
				{
					this.buffer = this.temp;
					this.temp = null;
				}

				// A whole reply in one chunk needs more than 2 bytes, a leading STX and the
				// command's terminator.
				if ((message[0] == STX) && (message.Length > 2) && ((message[message.Length - 1] == ETX) || ((!etx) && (message[message.Length - 2] == CR) && (message[message.Length - 1] == LF))))
				{
					this.buffer = message;

					result = true;
				}
				else if ((message[0] == STX) && (this.buffer == null))
				{
					this.buffer = message;
				}
				else if ((!etx) && (message.Contains(STX)) && (this.buffer != null))
				{
					// We have a situation where the end of one command has been appended to the start of this one.

					int idx = Array.IndexOf(message, STX);   // where does the new command start

					// Example: buffer "STX o k" is 3 bytes and the chunk "CR LF STX a b" gives idx
					// 2. The buffer becomes "STX o k CR LF", 5 bytes, and is reported complete,
					// while temp keeps "STX a b".
					if (idx > 0)
					{

						// Build the buffer with the end of the previous command.
						byte[] newBuffer = new byte[this.buffer.Length + idx];
						Buffer.BlockCopy(this.buffer, 0, newBuffer, 0, this.buffer.Length);
						Buffer.BlockCopy(message, 0, newBuffer, this.buffer.Length, idx);
						this.buffer = newBuffer;

						// Save the start of the new command to the temp buffer which will be added to the next response
						this.temp = new byte[message.Length - idx];
						Buffer.BlockCopy(message, idx, temp, 0, message.Length - idx);

						result = true;
					}


				}
				else if ((message[message.Length - 1] == ETX) || ((!etx) && (((message.Length > 1) && (message[message.Length - 2] == CR) && (message[message.Length - 1] == LF)) || ((message.Length == 1) && (message[message.Length - 1] == LF)))))
				{
					// Reached when the chunk ends in ETX, or, for non-Etx commands, in CR LF or in
					// a lone LF whose CR came in the previous chunk; the chunk completes the
					// reply. A chunk here with nothing buffered throws on buffer.Length, which is
					// logged, and false is returned.
					byte[] newBuffer = new byte[this.buffer.Length + message.Length];

					Buffer.BlockCopy(this.buffer, 0, newBuffer, 0, this.buffer.Length);

					Buffer.BlockCopy(message, 0, newBuffer, this.buffer.Length, message.Length);

					this.buffer = newBuffer;

					result = true;
				}
				else
				{
					// A middle chunk is appended, and the reply stays incomplete.
					byte[] newBuffer = new byte[this.buffer.Length + message.Length];

					Buffer.BlockCopy(this.buffer, 0, newBuffer, 0, this.buffer.Length);

					Buffer.BlockCopy(message, 0, newBuffer, this.buffer.Length, message.Length);

					this.buffer = newBuffer;
				}
			}
			catch (Exception ex)
			{
				logger.Error(ex, "An unhandled exception has occurred while attempting to determine whether the UCB response was complete");
			}

			return result;
		}


		/// <summary>
		/// Enum.TryParse accepts a member name or a number and is case-sensitive: "1" and "READY"
		/// both give READY, and "ready" gives UNKNOWN. An undefined number such as "42" parses to
		/// that raw value rather than to UNKNOWN.
		/// </summary>
		public static UCBMachineStatus ParseMachineStatus(string statusWord)
		{
			if (!Enum.TryParse<UCBMachineStatus>(statusWord, out var status))
				status = UCBMachineStatus.UNKNOWN;

			return status;
		}

		/// <summary>
		/// Same parsing rules, so "1" gives DOOR_OPEN.
		/// </summary>
		public static HealthStatus ParseHealthStatus(string statusWord)
		{
			if (!Enum.TryParse<HealthStatus>(statusWord, out var status))
				status = HealthStatus.UNKNOWN;

			return status;
		}

		/// <summary>
		/// Same parsing rules, so "1" gives ENABLED and "2" gives UNKNOWN.
		/// </summary>
		public static MotionSensorStatus ParseMotionSensorStatus(string statusWord)
		{
			if (!Enum.TryParse<MotionSensorStatus>(statusWord, out var state))
				state = MotionSensorStatus.UNKNOWN;

			return state;
		}

		/// <summary>
		/// Blocks the caller until the command completes or its own Timeout expires. commandQueue
		/// is null until a board is found, and locking it then throws.
		/// </summary>
		public iUCBResponse SubmitCommand(iUCBCommand command)
		{
			lock (this.commandQueue)
			{
				this.commandQueue.Enqueue(command);
			}

			// Waits on the command's own event, which SetResponse sets on the data handler's
			// thread.
			return command.GetResult();
		}
	}
}
