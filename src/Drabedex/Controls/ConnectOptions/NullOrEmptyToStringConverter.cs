/*
 * Shows placeholder text for null or empty strings in a binding and maps that text back when the
 * value is edited. The parameter is either one text for both cases or a comma-joined pair built by
 * GetAsConverterParameter, with the text for null first and the text for empty second. Convert and
 * ConvertBack read the parameter the same way, so a value can round-trip.
 */
using System;
using System.Windows.Data;

namespace Drabedex.Controls
{
    public class NullOrEmptyToStringConverter : IValueConverter
    {
        private const char _CONST_chSeparator = ',';

        /// <summary>
        /// Binding된 Property의 Value를 변환하는 함수
        /// </summary>
        /// <param name="value">원본 Value</param>
        /// <param name="targetType">Converting 대상 Object Type</param>
        /// <param name="parameter">Converting 보조 Object (Convert()와 ConvertBack()에서 동일하도록 구현해야 함)</param>
        /// <param name="culture"></param>
        /// <returns>변환된 Value</returns>
        public object? Convert(object? value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string? strParameter = parameter as string;
            if (strParameter is not null)
            {
                string[] ARR_strElement = strParameter.Split(_CONST_chSeparator);
                // Pair form, e.g. the parameter "(none),(empty)": null gives "(none)", an empty
                // string gives "(empty)", and "COM3" stays "COM3". Elements after the second are
                // ignored, and a text that contains a comma cannot be expressed. A non-string
                // value throws on the cast here.
                if (ARR_strElement.Length > 1)
                {
                    if (value is null)
                    {
                        return ARR_strElement[0];
                    }
                    else if ((string)value == string.Empty)
                    {
                        return ARR_strElement[1];
                    }
                    else
                    {
                        return value;
                    }
                }
            }

            if (!string.IsNullOrEmpty((string?)value))
            {
                return value;
            }
            // Single form: both null and empty show the whole parameter.
            return parameter;
        }

        /// <summary>
        /// Binding된 Property에 Value를 설정할 때, 변환하는 함수
        /// </summary>
        /// <param name="value">원본 Value</param>
        /// <param name="targetType">Converting 대상 Object Type</param>
        /// <param name="parameter">Converting 보조 Object (Convert()와 ConvertBack()에서 동일하도록 구현해야 함)</param>
        /// <param name="culture"></param>
        /// <returns>변환된 Value</returns>
        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            string? strParameter = parameter as string;
            if (strParameter is not null)
            {
                string[] ARR_strElement = strParameter.Split(_CONST_chSeparator);
                // Reverse of the pair form: text equal to the null placeholder becomes null, and
                // text equal to the empty placeholder becomes an empty string.
                if (ARR_strElement.Length > 1)
                {
                    if ((string?)value == ARR_strElement[0])
                    {
                        return null;
                    }
                    else if ((string?)value == ARR_strElement[1])
                    {
                        return string.Empty;
                    }
                    else
                    {
                        return value;
                    }
                }
            }

            // The single form cannot tell null from empty, so the placeholder comes back as an
            // empty string, never as null.
            if ((string?)value != (string?)parameter)
            {
                return value;
            }
            return string.Empty;
        }

        //--------------------------------------------------------------

        public static string GetAsConverterParameter(params string[] ARR_strNullEmptyText)
        {
            return string.Join(_CONST_chSeparator, ARR_strNullEmptyText);
        }
    }
}
