/*
 * Wraps an IDevice, adding a connection-changing flag and a settable tag.
 */
using ALBETO.MK.Device;

namespace ALBETO.MK.Device
{
    public interface IDeviceExtension : IDevice
    {
        IDevice Device { get; }
        bool IsConnectionChanging { get; set; }
        object Tag { get; set; }
    }
}
