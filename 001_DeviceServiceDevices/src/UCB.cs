/*
 * Creates the UCB device: a VEUCB when its constructor succeeds, otherwise the error is logged and
 * a MockUCB is returned, so callers receive an iUCB instead of an exception.
 */
using DeviceService.Devices;
using NLog;
using System;

namespace DeviceService.Devices
{
    /// <summary>
    /// Factory for instantiating a UCB instance
    /// </summary>
    public static class UCB
    {
        private static readonly NLog.Logger logger = NLog.LogManager.GetLogger("UCB");

        public static iUCB Factory()
        {
            iUCB device = null;

            try
            {
                device = new VEUCB();
            }
            catch(Exception ex)
            {
                logger.Error(ex, $"SensorBoard failed to initialize UCB");
                device = new MockUCB();
            }

            return device;
        }
    }
}
