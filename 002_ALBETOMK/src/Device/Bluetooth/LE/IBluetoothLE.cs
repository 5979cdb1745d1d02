namespace ALBETO.MK.Device.Bluetooth.LE
{
    /// <summary>
    /// Bluetooth LEのドライバ
    /// </summary>
    public interface IBluetoothLE : IDeviceDriver
    {
    }
}
