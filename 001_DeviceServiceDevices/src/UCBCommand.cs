using System.Threading;

namespace DeviceService.Devices
{
	/// <summary>
	/// Numeric values match the single digit sent by the board, which Enum.TryParse accepts.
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
	/// DISABLED and ENABLED share the value 0, so the enum cannot tell them apart.
	/// </summary>
	public enum MotionSensorStatus
	{
		DISABLED = 0,
		ENABLED = 0,
		UNKNOWN = 1
	}

	/// <summary>
	/// Base for one request/reply exchange. SetResponse, on the receive thread, signals
	/// commandTimeout, which GetResult waits on.
	/// </summary>
	public abstract class UCBCommand
	{

		protected byte[] response;
		protected object[] objParams;
		protected AutoResetEvent commandTimeout;
		protected static NLog.Logger logger = NLog.LogManager.GetLogger("UCB");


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
		/// Any framed reply completes the command. Subclasses override this when several replies
		/// are expected.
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
