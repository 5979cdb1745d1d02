/*
 * Declares a filter that converts name strings and validates devices.
 */
namespace ALBETO.MK.Device
{
    public interface IDeviceFilter
    {
        string Convert(string name);
        bool IsValid(IDevice device);
    }
}
