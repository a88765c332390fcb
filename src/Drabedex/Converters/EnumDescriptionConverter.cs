/*
 * Displays an enum value as the text returned by SharedUtil.GetEnumDescription. Converting back
 * yields an empty string rather than an enum.
 */
using System.Globalization;
using System.Windows.Data;

namespace ValvoVia.Controls
{
    public class EnumDescriptionConverter : IValueConverter
    {
        object IValueConverter.Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return SharedUtil.GetEnumDescription((Enum)value);
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }
    }
}
