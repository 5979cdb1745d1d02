/*
 * Declares name lookup for an id given as int or string.
 */
namespace ALBETO.MK.Device
{
    public interface IMachineID
    {
        string GetName(int id);
        string GetName(string id);
    }
}
