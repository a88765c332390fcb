/*
 * Collapses an element when the bound string is null or empty and shows it otherwise. The value is
 * cast to string, so the source must be a string or null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace ValvoVia.Controls
{
    public class EmptyStringToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.IsNullOrEmpty((string)value)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
