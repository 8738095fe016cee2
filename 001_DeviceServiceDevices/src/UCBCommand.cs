/*
 * Shared types for talking to the board: status enums that VEUCB's parsers map replies onto, the
 * command and response contracts, and a base class that holds the reply handshake. A derived
 * command creates commandTimeout in its constructor. VEUCB writes its GetCommand text, and
 * SetResponse stores the assembled bytes and signals that event. The derived GetResult then wakes,
 * slices the bytes and builds its response.
 */
using System.Threading;

namespace DeviceService.Devices
{
	/// <summary>
	/// Target of VEUCB.ParseHealthStatus; a word that matches no name or number maps to UNKNOWN.
	/// </summary>
	public enum HealthStatus
	{
		OK = 0,
		DOOR_OPEN = 1,
		FAIL = 2,
		DISABLED = 3,
		UNKNOWN = 4
	}

	/// <summary>
	/// Target of VEUCB.ParseMotionSensorStatus; a word that matches no name or number maps to
	/// UNKNOWN.
	/// </summary>
	public enum MotionSensorStatus
	{
		DISABLED = 0,
		ENABLED = 1,
		UNKNOWN = 2
	}

	/// <summary>
	/// Machine status; each value's number is the single digit the board sends.
	/// </summary>
	public enum UCBMachineStatus
	{
		IDLE = 0,
		READY = 1,
		READY_EXACT_CHANGE = 2,
		VEND_WAIT = 3,
		SELECTION_OK = 4,
		SELECTION_FAILED = 5,
		SELECTION_LOCKED = 6,
		SELECTION_NOT_AVAILABLE = 7,
		SELECTION_ISUFFICIENT_FUNDS = 8,
		INOPERATIVE = 9,
		SUSPENDED = 10,
		UNKNOWN = 11
	}

	/// <summary>
	/// Board events, numbered as EventTypeName lists them.
	/// </summary>
	public enum UCBEventTypes
	{
		EVENT_NULL, EVENT_POWER_UP, EVENT_DOOR_OPEN, EVENT_DOOR_CLOSED, EVENT_AUDIT_READOUT,
		EVENT_COIN_IN_CASHBOX, EVENT_COIN_IN_TUBE, EVENT_COIN_OUT, EVENT_COIN_PAYOUT, EVENT_COIN_REJECT,
		EVENT_BILL_IN, EVENT_BILL_ESCROW, EVENT_BILL_OUT, EVENT_BILL_REJECT, EVENT_CARD_IN,
		EVENT_CARD_REVALUE_LIMIT, EVENT_CARD_OUT, EVENT_SELECTION_START, EVENT_SELECTION_OK, EVENT_SELECTION_FAILED,
		EVENT_ESCROW, EVENT_ASK_CHANGE, EVENT_TOKEN_IN_CASHBOX, EVENT_TOKEN_IN_TUBE, EVENT_TOKEN_IN,
		EVENT_TOKEN_ESCROW, EVENT_FORCE_ESCROW, EVENT_STACKER_FULL, EVENT_SELECTION_WIN, EVENT_BILL_RECYCLE,
		EVENT_BILL_MANUAL_FILL_RECYCLE, EVENT_BILL_MANUAL_DISPENSE, EVENT_BILL_TRANSFER_RECYCLE, EVENT_HEALTH_TIMEOUT_ON, EVENT_HEALTH_TIMEOUT_OFF,
		EVENT_SELECTION_UNAVAIL, EVENT_BILL_PAYOUT, EVENT_PROGRAMMING_OPTION_SAVING, EVENT_SELECTION_ON_WAIT
	}

	/// <summary>
	/// One board command as VEUCB drives it.
	/// </summary>
	public interface iUCBCommand
	{
		/// <summary>
		/// True when the reply must end in ETX; false means CR LF also ends it.
		/// </summary>
		bool Etx { get; }

		string GetCommand();

		bool SetResponse(byte[] response);

		iUCBResponse GetResult();
	}

	/// <summary>
	/// A parsed board reply.
	/// </summary>
	public interface iUCBResponse
	{
	}

	/// <summary>
	/// Does not itself implement iUCBCommand; derived classes add GetResult and declare the
	/// interface.
	/// </summary>
	public abstract class UCBCommand
	{

		protected byte[] response;
		/// <summary>
		/// Arguments for commands whose text is built from parameters; UcbSetting formats them into
		/// its command.
		/// </summary>
		protected object[] objParams;
		/// <summary>
		/// Must be created by the derived constructor, because SetResponse signals it and throws if
		/// it is null.
		/// </summary>
		protected AutoResetEvent commandTimeout;
		/// <summary>
		/// Static, so all commands share the one "UCB" logger.
		/// </summary>
		protected static NLog.Logger logger = NLog.LogManager.GetLogger("UCB");


		/// <summary>
		/// How many milliseconds a derived GetResult waits for a reply.
		/// </summary>
		public int Timeout { get; set; }

		public bool TimedOut { get; set; }

		public bool Completed { get; set; }

		public string Name { get; set; }

		public abstract string GetCommand();

		public bool Etx { get; set; }

		public int GetTimeout()
		{
			return Timeout;
		}

		public bool SetParams(object[] objParams)
		{
			this.objParams = objParams;

			return true;
		}

		/// <summary>
		/// Completed is set before the event is signalled, so a woken GetResult sees it. It always
		/// returns true, which tells VEUCB to release its own wait as well.
		/// </summary>
		public virtual bool SetResponse(byte[] response)
		{
			this.response = response;

			this.Completed = true;
			this.commandTimeout.Set();

			return true;
		}
	}
}
