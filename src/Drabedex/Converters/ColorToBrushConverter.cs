/*
 * Wraps a Color in a new SolidColorBrush on each call and gives null for any other value;
 * converting back returns a solid brush's colour, or null.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace ValvoVia.Controls
{
    public class ColorToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is Color clValue ? new SolidColorBrush(clValue) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as SolidColorBrush)?.Color;
        }
    }
}
