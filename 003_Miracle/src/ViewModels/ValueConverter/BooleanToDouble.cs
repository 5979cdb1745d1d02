/*
 * Binding converter that maps true to the parameter, which must be a boxed double, and false to
 * 0.0. It is one-way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Miracle.ViewModels.ValueConverter
{
    class BooleanToDouble : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (bool)value ? (double)parameter : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
