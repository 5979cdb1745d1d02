namespace ALBETO.MK.Device.Bluetooth
{
    /// <summary>
    /// Bluetooth（クラシック）のドライバ
    /// </summary>
    public interface IBluetooth : IDeviceDriver
    {
    }
}
