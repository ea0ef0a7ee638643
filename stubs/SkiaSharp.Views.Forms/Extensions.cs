// Stand-in for SkiaSharp.Views.Forms: the Xamarin.Forms colour to SkiaSharp colour conversion.
using Xamarin.Forms;

namespace SkiaSharp.Views.Forms
{
    public static class Extensions
    {
        /// <summary>
        /// Each 0..1 component scaled to a byte; the default colour (components below zero) gives 0.
        /// </summary>
        public static SKColor ToSKColor(this Color color) =>
            new SKColor(ToByte(color.R), ToByte(color.G), ToByte(color.B), ToByte(color.A));

        private static byte ToByte(double component) => (byte)(System.Math.Clamp(component, 0, 1) * 255);
    }
}
