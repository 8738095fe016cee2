/*
 * Contract for a registry of devices, where devices are added, fetched by type, and started or
 * stopped together, plus queries for host details such as runtime version, free memory, MAC and IP
 * addresses.
 */
using System.Threading.Tasks;

namespace DeviceService
{
	public interface iDeviceService
	{
		void AddDevice(iDevice device);

		T GetDevice<T>() where T : iDevice;

		string GetTeamViewerId();

		string GetRuntimeVersion();

		string GetFreeMemory(bool valueOnly = false);

		string GetMacAddress();

		Task<string> GetIPAddress(bool external = false);

		void StartAll();

		void StopAll();
	}
}
