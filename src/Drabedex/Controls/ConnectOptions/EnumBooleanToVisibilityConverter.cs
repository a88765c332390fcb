/*
 * Multi-binding converter that shows an element only when the bound connection type equals the
 * converter parameter and the bound flag is true, and collapses it otherwise.
 */
using ValvoVia.Terminal.Session;
using System;
using System.Windows;
using System.Windows.Data;

namespace Drabedex.Controls
{
    public class EnumBooleanToVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values.Length == 2)
            {
                if (values[0] is EnumConnectionType EnumType)
                {
                    if (values[1] is bool bool_Parameter)
                    {
                        return (((EnumType == (parameter as EnumConnectionType?)) && bool_Parameter) ? Visibility.Visible : Visibility.Collapsed);
                    }
                }
            }
            // Inputs of the wrong count or of the wrong types fall through to Visible, so the
            // element stays shown rather than hidden.
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException();
        }
    }
}
