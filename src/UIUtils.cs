/*
 * Formats a pair of doubles as a bracketed range text for WPF multi-bindings, through one shared
 * converter instance.
 */
using System;

using System.Windows.Data;
using System.Globalization;

namespace CoefficientViewer
{
    /// <summary>
    /// This class contains helper functions and standard values for the UI.
    /// </summary>
    internal static class UIUtils
    {
        public static MinMaxToTextConverter MinMaxToTextConverter = new MinMaxToTextConverter();
    }

    internal class MinMaxToTextConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Fewer than two values or non-doubles give an empty string; -2.4 and 3.6 give "[-2,
            // 4]".
            if (values.Length < 2 || !(values[0] is double) || !(values[1] is double))
            {
                return "";
            }
            return "[" + ((double)values[0]).ToString("0") + ", " + ((double)values[1]).ToString("0") + "]";
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
