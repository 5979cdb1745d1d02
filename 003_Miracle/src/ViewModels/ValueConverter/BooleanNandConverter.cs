/*
 * Multi-binding converter that returns true only when none of the bool inputs is true. Non-bool
 * inputs are ignored.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Miracle.ViewModels.ValueConverter
{
    public class BooleanNandConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Example: [false, false] gives true and [true, false] gives false; an empty array
            // gives true.
            var result = true;
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] is bool)
                    result &= !(bool)values[i];
            }
            return result;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
