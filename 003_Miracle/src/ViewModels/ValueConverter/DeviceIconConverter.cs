/*
 * Binding converter that picks a device-list icon: b2.png for a Bluetooth extension, u2.png for a
 * USB extension, and null otherwise. ConvertBack always returns null.
 */
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device.Usb;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Miracle.ViewModels.ValueConverter
{
    class DeviceIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is BtDeviceExtension)
                return ImageSource.FromFile("b2.png");
            if (value is UsbDeviceExtension)
                return ImageSource.FromFile("u2.png");
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
