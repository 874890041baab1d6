/*
 * Turns a bound string into one or two uppercase initials for display, falling back to "U" when
 * nothing usable is given; converting back returns the value unchanged.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Data;

namespace TorleVex.Converters
{
    public class InitialsConverter : IValueConverter
    {
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var name = (value as string)?.Trim();
            if (string.IsNullOrWhiteSpace(name)) return "U";
            // Underscores and hyphens become spaces, and dots also split, so "jane_doe",
            // "jane-doe" and "jane.doe" all yield "JD".
            var parts = name.Replace('_', ' ').Replace('-', ' ')
                            .Split(new[] { ' ', '.' }, System.StringSplitOptions.RemoveEmptyEntries)
                            .Where(t => t.Length > 0).ToArray();
            if (parts.Length == 0) return "U";
            char first = char.ToUpperInvariant(parts[0][0]);
            char second = parts.Length > 1 ? char.ToUpperInvariant(parts[1][0]) : '\0';
            return second != '\0' ? $"{first}{second}" : first.ToString();
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            => value;
    }
}
