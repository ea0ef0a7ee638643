// The host's stand-in for Xamarin.Essentials' device implementation: colours read from hex text, and
// the app theme values.
using System.Drawing;
using System.Globalization;

namespace Xamarin.Essentials
{
    public static class ColorConverters
    {
        /// <summary>Reads "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB"; without alpha the colour is opaque.</summary>
        public static Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length is 3 or 4)
                hex = string.Concat(hex.Select(digit => new string(digit, 2)));
            var argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb((int)(hex.Length == 6 ? argb | 0xFF000000 : argb));
        }
    }

    public enum AppTheme
    {
        Unspecified = 0,
        Light = 1,
        Dark = 2
    }
}
