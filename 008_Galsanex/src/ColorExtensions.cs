/*
 * Extension methods that keep a color's red, green and blue and replace its alpha with a given
 * value or full opacity.
 */
using Xamarin.Forms;

namespace Galsanex
{
    public static class ColorExtensions
    {
        public static Color SetAlpha(this Color color, double alpha)
        {
            return new Color(color.R, color.G, color.B, alpha);
        }
        
        public static Color FullyOpaque(this Color color)
        {
            return new Color(color.R, color.G, color.B);
        }
    }
}
