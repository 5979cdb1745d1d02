namespace ALBETO.MK.Device.Usb
{
    /// <summary>
    /// USBシリアルのドライバ
    /// </summary>
    public interface IUsbSerial : IDeviceDriver
    {
    }
}
