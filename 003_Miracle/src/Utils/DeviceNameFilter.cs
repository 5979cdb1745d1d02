/*
 * Rewrites names that begin with "MR" and accepts only devices whose name contains "miracle" in
 * any letter case.
 */
using System;

using ALBETO.MK.Device;

namespace Miracle.Utils
{
    public class DeviceNameFilter : IDeviceFilter
    {
        private static readonly string Miracle = "miracle";
        private static readonly string EnCoded = "MR" ;

        public virtual string Convert(string name)
        {
            if (name != null && name.StartsWith(EnCoded))
            {
                // For example "MR01" becomes "Miracle-01"; the prefix test is case-sensitive, so
                // "mr01" is left unchanged.
                name = "Miracle-" + name.Remove(0, 2);
            }

            return name;
        }

        public virtual bool IsValid(IDevice device)
        {
            // A null device or a null name yields null, so the device is rejected.
            var name = device?.Name?.ToLower();

            if (name != null && name.Contains(Miracle))
            {
                return true;
            }

            return false;
        }
    }
}
