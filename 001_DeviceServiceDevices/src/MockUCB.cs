/*
 * Implements iUCB without hardware: it reports available and healthy, does nothing on start and
 * stop, and answers every command with null.
 */
namespace DeviceService.Devices
{
    public class MockUCB : iUCB
    {
        public bool Available
        {
            get { return true; }
        }
        public iUCBResponse SubmitCommand(iUCBCommand command)
        {
            return null;
        }

        public void Start()
        {
        }

        public bool Status()
        {
            return true;
        }

        public void Stop()
        {
        }
    }
}
