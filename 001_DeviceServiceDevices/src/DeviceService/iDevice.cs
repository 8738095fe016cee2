/*
 * Lifecycle contract for a device: it can be started, stopped, and asked whether it is available.
 */
namespace DeviceService
{
	public interface iDevice
	{
		void Start();

		void Stop();

		bool Status();
	}
}
