/*
 * Maps a bound boolean to a double and can take the true and false values from the converter
 * parameter. Without a string parameter it yields 1.0 or 0.0.
 */
using System.Globalization;
using System.Windows.Data;

using ValvoVia;

namespace ValvoVia.Controls
{
    public class BooleanToDoubleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (parameter is string strParameter)
            {
                // Comma, colon, semicolon or space can separate the values. For "0.5;0.2",
                // strParam[0] serves true and strParam[1] serves false. With a single value, false
                // always yields 0.0.
                string[] strParam = strParameter.Split([',', ':', ';', ' ']);
                if (strParam.Length > 1)
                    return (bool)value ? StringToValueHelper.ToDouble(strParam[0], 1.0) : StringToValueHelper.ToDouble(strParam[1], 0.0);
                else
                    return (bool)value ? StringToValueHelper.ToDouble(strParam[0], 1.0) : 0.0;
            }
            else
            {
                return (bool)value ? 1.0 : 0.0;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
