/*
 * Null or any non-bool counts as false and so gives true; both directions apply the same negation,
 * which suits two-way bindings.
 */
using System.Globalization;
using System.Windows.Data;

namespace ValvoVia.Controls
{
    public class InvertedBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool bValue && bValue);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool bValue && bValue);
        }
    }
}
