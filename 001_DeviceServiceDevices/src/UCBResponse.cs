/*
 * Plain board reply that carries the decoded text; most command classes return it.
 */
namespace DeviceService.Devices
{
	public class UCBResponse : iUCBResponse
	{

		public string Response { get; set; }

	}
}
