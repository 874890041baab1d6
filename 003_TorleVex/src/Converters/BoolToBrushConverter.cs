/*
 * Turns a bound value into a green or red WPF brush for one-way bindings: a bool is used directly,
 * a string is parsed, and anything else counts as false.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TorleVex.Converters
{
    public class BoolToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Handle bool or string "true"/"false"
            bool isTrue;

            if (value is bool b)
            {
                isTrue = b;
            }
            else if (value is string s && bool.TryParse(s, out var parsed))
            {
                isTrue = parsed;
            }
            else
            {
                isTrue = false; // default fallback
            }

            return isTrue ? Brushes.Green : Brushes.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Throws, so a TwoWay binding using this converter fails when it writes back.
            throw new NotSupportedException();
        }
    }
}
