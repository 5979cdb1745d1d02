/*
 * Combines several device filters into one. A name passes through each filter's Convert in list
 * order, and a device is accepted only when no filter rejects it.
 */
using System.Collections.Generic;

using ALBETO.MK.Device;

namespace Miracle.Utils
{
    public class DeviceFilterChain : IDeviceFilter
    {
        public List<IDeviceFilter> Filters { get; set; } = new List<IDeviceFilter>();

        public string Convert(string name)
        {
            foreach (var filter in Filters)
            {
                name = filter.Convert(name);
            }

            return name;
        }

        public bool IsValid(IDevice device)
        {
            foreach (var filter in Filters)
            {
                // Stops at the first rejecting filter; an empty list accepts every device.
                if (!filter.IsValid(device))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
