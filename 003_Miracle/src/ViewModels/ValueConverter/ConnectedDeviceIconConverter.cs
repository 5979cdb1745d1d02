/*
 * Binding converter that picks the icon for a connected device: b1.png for a Bluetooth extension,
 * u1.png for a USB extension, and null for anything else.
 */
using ALBETO.MK.Device.Bluetooth;
using ALBETO.MK.Device.Usb;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Miracle.ViewModels.ValueConverter
{
    class ConnectedDeviceIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The Bluetooth check comes first. ConvertBack always returns null.
            if (value is BtDeviceExtension)
                return ImageSource.FromFile("b1.png");
            if (value is UsbDeviceExtension)
                return ImageSource.FromFile("u1.png");
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
