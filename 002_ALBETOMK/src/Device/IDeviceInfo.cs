/*
 * Declares device identity fields, a completeness check, and string parsing that reports success.
 */
namespace ALBETO.MK.Device
{
    public interface IDeviceInfo
    {
        string MachineID { get; set; }
        string SerialNumber { get; set; }
        string FirmWareVersion { get; set; }

        bool HasCompleteData { get; }

        bool TryParse(string data);
    }
}
