/*
 * Carries a device and its info to DeviceControl's connection events; the constructor sets both
 * once.
 */
using System;

namespace ALBETO.MK.Device
{
    public class DeviceEventArgs : EventArgs
    {
        public IDeviceInfo DeviceInfo { get; private set; }
        public IDevice Device { get; private set; }

        public DeviceEventArgs(IDevice device, IDeviceInfo deviceInfo)
        {
            Device = device;
            DeviceInfo = deviceInfo;
        }
    }
}
