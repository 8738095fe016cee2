/*
 * Device contract for the board: an availability flag plus submitting one command and getting back
 * its response.
 */
namespace DeviceService.Devices
{
    /// <summary>
    /// UCB Interface
    /// </summary>
    public interface iUCB : iDevice
    {
        bool Available { get; }

        iUCBResponse SubmitCommand(iUCBCommand command);
    }
}
