/*
 * Equality uses object.Equals, so the parameter must have the value's own type: an enum value
 * never equals a string parameter naming it. Only one-way binding is supported.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Drabedex
{
    // Visible when the value equals the converter parameter.
    public class EnumToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Equals(value, parameter) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
