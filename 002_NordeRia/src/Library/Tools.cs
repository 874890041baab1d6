/*
 * Converts a hex color string into a WPF SolidColorBrush, accepting 8-digit ARGB, 6-digit RGB and
 * 3-digit shorthand, with or without '#'.
 */
using System.Windows.Media;

namespace NordeRia.Library
{
    /// <summary>
    /// Static helper functions for colors.
    /// </summary>
    public class Tools
    {
        /// <summary>
        /// Convert string hex code to Solid Color Brush
        /// </summary>
        /// <param name="hexColor">Hex color to convert</param>
        public static SolidColorBrush ToSolidColorBrush(string hexColor)
        {
            // Null becomes fully transparent black through a recursive call with an ARGB string
            // whose alpha is 00.
            if (hexColor == null)
                return ToSolidColorBrush("#00000000");

            // Every '#' is removed, not only a leading one, before the length is checked.
            if(hexColor.IndexOf('#') != -1)
                hexColor = hexColor.Replace("#", "");

            // Alpha defaults to opaque, and any length other than 8, 6 or 3 leaves all channels at
            // these defaults, which gives opaque black.
            int alpha = 255;
            int red = 0;
            int green = 0;
            int blue = 0;

            // Non-hex characters make int.Parse throw a FormatException, which this method does
            // not catch.
            if (hexColor.Length == 8)
            {
                alpha = int.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                red = int.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                green = int.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                blue = int.Parse(hexColor.Substring(6, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            if (hexColor.Length == 6)
            {
                red = int.Parse(hexColor.Substring(0, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                green = int.Parse(hexColor.Substring(2, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
                blue = int.Parse(hexColor.Substring(4, 2), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            // Each shorthand digit is doubled, so "F80" gives red FF, green 88 and blue 00.
            if (hexColor.Length == 3)
            {
                red = int.Parse(hexColor[0].ToString() + hexColor[0].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
                green = int.Parse(hexColor[1].ToString() + hexColor[1].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
                blue = int.Parse(hexColor[2].ToString() + hexColor[2].ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
            }

            return new SolidColorBrush(Color.FromArgb(System.Convert.ToByte(alpha), System.Convert.ToByte(red), System.Convert.ToByte(green), System.Convert.ToByte(blue)));
        }
    }

}
