using System;
using System.Runtime.ExceptionServices;
using ObsaVio.DevicePlugin;
/// <summary>
/// This class is used a helper class for the manager to create device models for 
/// discovered devices.
/// </summary>
namespace ObsaVio.DeviceDiscovery
{
    /// <summary>
    /// Picks which model type to build for each discovered drive.
    /// </summary>
    static class DeviceModelFactory
    {
        /// <summary>
        /// This creates the device model for the discovered device.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="isInterlaken"></param>
        /// <param name="adding"></param>
        /// <returns></returns>
        [HandleProcessCorruptedStateExceptions]
        internal static IDeviceModel CreateDeviceModel(AlraRia.IApolloDrive device, bool? isInterlaken, bool adding = true)
        {
            IDeviceModel deviceModel  = null;
            try
            {
                // A null isInterlaken is treated the same as false.
                if ((isInterlaken.HasValue) && (isInterlaken.Value))
                {
                    deviceModel = new InterlakenDeviceModel(device, adding);
                }
                else
                {
                    deviceModel = new ApolloDeviceModel(device);
                }
            }
            catch (Exception ex)
            {
                System.Console.Error.WriteLine(ex.Message);
            }
            return deviceModel;
        }
    }
}
