using System;
using System.Linq;
using System.Text;

namespace DeviceService.Devices
{
    /// <summary>
    /// Class representation of the UCB 'status' Command format.
    /// reads status data from machine
    /// </summary>
    public class Status : UCBCommand, iUCBCommand
    {
        public Status()
        {
            Completed = false;
            Etx = false;
            Name = "Status";
            Timeout = 2000;
            commandTimeout = new System.Threading.AutoResetEvent(false);
        }

        /// <summary>
        /// GetCommand returns the data format for the 'status' command
        /// </summary>
        /// <returns></returns>
        public override string GetCommand()
        {
            return string.Format("\x02status?\r\n");
        }

        /// <summary>
        /// GetResult gets the response from the UCB for this command or times out
        /// </summary>
        /// <returns></returns>
        public iUCBResponse GetResult()
        {
            StatusResult resultObject = null;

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
                    // Drops a 39-byte header and a 2-byte trailer; the payload needs at least ten
                    // semicolon-separated fields, or indexing throws, is logged, and gives null.
                    byte[] result = new byte[response.Length - 41];
                    Buffer.BlockCopy(response, 39, result, 0, response.Length - 41);

                    string strResult = System.Text.Encoding.ASCII.GetString(result);
                    string[] strarray = strResult.Split(';');

                    UCBMachineStatus ucbstatus = UCBMachineStatus.INOPERATIVE;

                    // Status may arrive as a number or a name. An undefined number stays
                    // INOPERATIVE, but an unknown name makes Enum.Parse throw, which fails the
                    // whole result.
                    if (int.TryParse(strarray[0], out int rawStatus))
                    {
                        logger.Info($"Status result numeric: {rawStatus}");

                        if (Enum.IsDefined(typeof(UCBMachineStatus), rawStatus))
                        {
                            ucbstatus = (UCBMachineStatus)rawStatus;
                        }
                    } else
                    {
                        logger.Info($"Status result string: {strarray[0].ToUpper()}");

                        if (Enum.IsDefined(typeof(UCBMachineStatus), Enum.Parse(typeof(UCBMachineStatus), strarray[0].ToUpper())))
                        {
                            ucbstatus = (UCBMachineStatus)Enum.Parse(typeof(UCBMachineStatus), strarray[0].ToUpper());
                        }
                    }

                    // Boolean.TryParse accepts only true or false, in any case; an empty field
                    // also leaves doorOpen false.
                    bool doorOpen = default;
                    if (!string.IsNullOrEmpty(strarray[1]) && !Boolean.TryParse(strarray[1], out doorOpen))
                    {
                        doorOpen = false;
                    } else
                    {
                        logger.Info($"door open status: {doorOpen}");
                    }

                    int currentCredit = default;
                    if (!string.IsNullOrEmpty(strarray[2]) && !Int32.TryParse(strarray[2], out currentCredit))
                    {
                        currentCredit = 0;
                    }
                    
                    MotionSensorStatus motionSensorstatus = MotionSensorStatus.NOT_DETECTED;

                    // Motion and health states accept either a defined number or an exact
                    // uppercase name; anything else falls back to the default without throwing.
                    if (int.TryParse(strarray[3], out int rawMotionStatus))
                    {
                        logger.Info($"motion sensor status raw numeric: {rawMotionStatus}");

                        if (Enum.IsDefined(typeof(MotionSensorStatus), rawMotionStatus))
                        {
                            motionSensorstatus = (MotionSensorStatus)rawMotionStatus;
                        }
                    }
                    else
                    {
                        logger.Info($"motion sensor status raw string: {strarray[3].ToUpper()}");

                        if (Enum.IsDefined(typeof(MotionSensorStatus), strarray[3].ToUpper()))
                        {
                            logger.Info($"motion sensor status raw string defined as enum: {strarray[3].ToUpper()}");

                            motionSensorstatus = (MotionSensorStatus)Enum.Parse(typeof(MotionSensorStatus), strarray[3].ToUpper());
                        }
                    }

                    UCBMachineStatus cashlessStatus = UCBMachineStatus.INOPERATIVE;
                    // Unlike the motion and health fields, an unknown cashless status throws from
                    // Enum.Parse rather than falling back to INOPERATIVE.
                    if (Enum.IsDefined(typeof(UCBMachineStatus), Enum.Parse(typeof(UCBMachineStatus), strarray[4].ToUpper())))
                    {
                        logger.Info($"cashless status string: {strarray[4].ToUpper()}");

                        cashlessStatus = (UCBMachineStatus)Enum.Parse(typeof(UCBMachineStatus), strarray[4].ToUpper());
                    }
                    
                    // The pending selection and temperature fields are passed through as raw text
                    // with no validation.
                    string cashlessPendingSelection = strarray[5];

                    string temperature = strarray[6];

                    HealthStatus healthstatus = HealthStatus.NOT_AVAILABLE;
                    if (int.TryParse(strarray[7], out int rawhStatus))
                    {
                        logger.Info($"health status raw numeric: {rawhStatus}");

                        if (Enum.IsDefined(typeof(HealthStatus), rawhStatus))
                        {
                            healthstatus = (HealthStatus)rawhStatus;
                        }
                    }
                    else
                    {
                        logger.Info($"health status raw string: {strarray[7].ToUpper()}");

                        if (Enum.IsDefined(typeof(HealthStatus), strarray[7].ToUpper()))
                        {
                            logger.Info($"health status raw string defined as enum: {strarray[7].ToUpper()}");

                            healthstatus = (HealthStatus)Enum.Parse(typeof(HealthStatus), strarray[7].ToUpper());
                        }
                    }

                    bool hotFMode = default;
                    if (!string.IsNullOrEmpty(strarray[8]) && !Boolean.TryParse(strarray[8], out hotFMode))
                    {
                        hotFMode = false;
                    }

                    bool eventsReady = default;
                    if (!string.IsNullOrEmpty(strarray[9]) && !Boolean.TryParse(strarray[9], out eventsReady))
                    {
                        eventsReady = false;
                    }

                    resultObject = new StatusResult
                    {
                        Response = strResult,
                        Status = ucbstatus,
                        DoorOpen = doorOpen,
                        Credit = ((decimal)currentCredit / 100m),
                        MotionSensorStatus = motionSensorstatus,
                        CashlessStatus = cashlessStatus,
                        CashlessPendingSelection = cashlessPendingSelection,
                        Temperature = temperature,
                        HealthStatus = healthstatus,
                        HotForcedProgrammingMode = hotFMode,
                        EventsReady = eventsReady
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
