/*
 * A value that is not a string reaches FormatWindowTitle as null, along with the app name. The
 * converter works one way only, since ConvertBack throws.
 */
using System.Globalization;
using System.Windows.Data;

using Drabedex.AppTextAssets;

namespace Drabedex
{
    // A pane title shown as a window title: "title  •  Drabedex".
    public class StringToWindowTitleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return UIDisplayText.FormatWindowTitle(value as string, AppBrandingInfo.TerminalAppName);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
