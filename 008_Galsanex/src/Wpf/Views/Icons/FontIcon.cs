using System.Windows;
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Icons {
    /// <summary>
    /// An icon drawn as one glyph of an icon font: Text holds the glyph, FontFamily the font,
    /// FontSize the icon size and Foreground its color. It sits centered in the space it is given.
    /// </summary>
    public class FontIcon : TextBlock {
        public FontIcon() {
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            TextAlignment = TextAlignment.Center;
        }
    }
}
