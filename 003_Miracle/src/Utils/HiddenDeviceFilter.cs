/*
 * Rejects any device whose address matches an entry in the supplied list, and leaves names
 * unchanged.
 */
using System.Collections.Generic;
using System.Linq;

using ALBETO.MK.Device;

namespace Miracle.Utils
{
    public class HiddenDeviceFilter : IDeviceFilter
    {
        private readonly IList<IDeviceExtension> hiddenDevices;

        public HiddenDeviceFilter(IList<IDeviceExtension> devices)
        {
            // Only the reference is stored, so the owner's later additions and removals count on
            // the next IsValid call.
            hiddenDevices = devices;
        }

        public string Convert(string name)
        {
            return name;
        }

        public bool IsValid(IDevice device)
        {
            return !hiddenDevices.Any(d => d.Address == device.Address);
        }
    }
}
