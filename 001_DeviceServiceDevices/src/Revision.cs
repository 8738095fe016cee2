using System;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'Revision' Command format.
    /// reads machineId and firmwareRelease from machine
    /// </summary>
    public class Revision : UCBCommand, iUCBCommand
    {
        public Revision()
        {
            Completed = false;
            Etx = false;
            Name = "Revision";
            Timeout = 1000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        public override string GetCommand()
        {
            return string.Format("\x02revision?\r\n");
        }

        public iUCBResponse GetResult()
        {
            RevisionResult resultObject = null;

            commandTimeout.WaitOne(Timeout);
            if (!Completed)
            {
                TimedOut = true;
                logger.Error($"{Name} Command Timed Out - return null");
            }
            else
            {
                try
                {
                    // Drops an 11-byte header and a 4-byte trailer; the payload is
                    // machineId;firmwareRelease.
                    byte[] result = new byte[response.Length - 15];
                    Buffer.BlockCopy(response, 11, result, 0, response.Length - 15);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);

                    string[] releaseArray = strResult.Split(';');

                    // A payload with no semicolon makes releaseArray[1] throw, which is logged and
                    // gives a null result.
                    resultObject = new RevisionResult
                    {
                        Response = strResult,
                        MachineId = (!string.IsNullOrEmpty(releaseArray[0])) ? releaseArray[0] : string.Empty,
                        FirmwareRelease = (!string.IsNullOrEmpty(releaseArray[1])) ? releaseArray[1] : string.Empty
                    };
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"An unhandled exception has occurred while running UCB Command: {Name}");
                }
            }

            return resultObject;
        }
    }

    public class RevisionResult : iUCBResponse
    {
        public string Response { get; set; }
        public string MachineId { get; set; }
        public string FirmwareRelease { get; set; }
    }
}
