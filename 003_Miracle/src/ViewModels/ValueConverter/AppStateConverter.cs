/*
 * Binding converter that turns a State into true when it equals the State given as the parameter.
 * The comparison is exact, so a combined flag value never matches a single flag. Both arguments
 * must be State.
 */
using Miracle.Enum;
using Miracle.Utils;
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Miracle.ViewModels.ValueConverter
{
    class AppStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var val = (State)value;
            var param = (State)parameter;

            return val == param;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // One-way only.
            throw new NotSupportedException();
        }
    }
}
