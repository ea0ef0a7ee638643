using Galsanex.Model;
using Xamarin.Forms;

namespace Galsanex.Views
{
    /// <summary>
    /// A font image of an <see cref="AppIcon"/>: the icon's value is its code point (values above
    /// 1000000 carry an offset of 1000000, values between 1001 and 1998 one of 1000); None and the
    /// negative shape values have no glyph.
    /// </summary>
    public class AppIconImageSource : FontImageSource
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(AppIconImageSource), AppIcon.None, propertyChanged: (b, o, n) => ((AppIconImageSource)b).Glyph = GetGlyph((AppIcon)n));

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        internal static string GetGlyph(AppIcon icon)
        {
            var codepoint = (int)icon;
            if (codepoint <= 0)
            {
                return null;
            }

            if (codepoint is > 1000000 and < 1009999)
            {
                codepoint -= 1000000;
            }
            else if (codepoint is > 1000 and < 1999)
            {
                codepoint -= 1000;
            }

            return char.ConvertFromUtf32(codepoint);
        }
    }
}
