using System;
using System.Threading;
using AlraRia;

namespace ObsaVio.DeviceDiscovery
{
    public abstract partial class DevicesModel
    {
        /// <summary>
        /// How long the timer waits after the last device-changed event before it queries the
        /// drives, so a burst of events ends in one pass.
        /// </summary>
        private const int DeviceChangeDelay = 500;

        /// <summary>
        /// Connects to the drive manager, restarts the timer on each of its device-changed events
        /// and makes the first pass over the drives that are already attached.
        /// </summary>
        private void InitialDASCallback(object state)
        {
            try
            {
                DeviceManager = new DriveManager();
                DeviceManager.DASDeviceChanged += () =>
                {
                    try
                    {
                        var timer = Timer;
                        if (timer != null)
                        {
                            timer.Change(DeviceChangeDelay, Timeout.Infinite);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                };
                OnDASDeviceChanged();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
            }
        }
    }
}
