/*
 * Collects a device's machine id, firmware version and serial number from separate response
 * strings. Each call to TryParse fills at most one field, and HasCompleteData turns true once all
 * three are set.
 */
using System;
using ALBETO.MK.Device;

namespace Miracle.Models
{
    [Serializable]
    public class DeviceInfo : IDeviceInfo
    {
        public DeviceInfo() { }
        public DeviceInfo(string machineID, string firmWareVersion, string serialNumber)
        {
            MachineID = machineID;
            FirmWareVersion = firmWareVersion;
            SerialNumber = serialNumber;
        }

        public DeviceInfo(IDeviceInfo deviceInfo)
            : this(deviceInfo.MachineID, deviceInfo.FirmWareVersion, deviceInfo.SerialNumber) { }

        public string MachineID { get; set; }

        public string SerialNumber { get; set; }

        public string FirmWareVersion { get; set; }

        public bool HasCompleteData =>
            MachineID != null && SerialNumber != null && FirmWareVersion != null;

        /// <summary>
        /// Markers are tested in order RY, RN, RK anywhere in the text, so the first match wins.
        /// The text must not be null, and a match with too short a text throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public bool TryParse(string data)
        {
            if (data.Contains("RY"))
            {
                // Takes the text between index 3 and the first comma; e.g. "RY:12,00" gives "12".
                // No comma, or a comma before index 3, throws.
                MachineID = data.Substring(3, data.IndexOf(",") - 3);

                return true;
            }
            if (data.Contains("RN"))
            {
                // Drops the first three and the last character, then turns commas into dots; e.g.
                // "RN:1,2;" gives "1.2".
                FirmWareVersion = data.Substring(3, data.Length - 4).Replace(",", ".");

                return true;
            }
            if (data.Contains("RK"))
            {
                // Drops the first four and the last two characters.
                SerialNumber = data.Substring(4, data.Length - 6);

                return true;
            }

            return false;
        }
    }
}
