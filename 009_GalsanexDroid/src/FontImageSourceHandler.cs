/*
 * Turns a Xamarin.Forms font image source into an Android bitmap. A glyph recognised as a vector
 * icon is rendered from a VectorDrawable tinted to the requested color. Any other glyph is drawn
 * as text through TextDrawable in the requested font family. Both paths allocate through a
 * caller-supplied bitmap creator. A vector icon with no matching drawable falls back to a fixed
 * glyph drawn in the error color.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Util;
using Android.Content.Res;
using Java.Lang;
using Microsoft.Extensions.ObjectPool;
using Galsanex.Droid.Map;
using Galsanex.Resources;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;
using Exception = System.Exception;
using Point = Xamarin.Forms.Point;
using Color = Xamarin.Forms.Color;

namespace Galsanex.Droid
{
    public class FontImageSourceHandler : IImageSourceHandler
    {
        
        public Task<Bitmap> LoadImageAsync(ImageSource imagesource, Context context,
            CancellationToken cancellationToken = default)
        {
            // The work runs synchronously on the calling thread, so the task is already completed
            // when it is returned; Bitmap.CreateBitmap does the allocation.
            return Task.FromResult(LoadImage(imagesource, context, cancellationToken, Bitmap.CreateBitmap));
        }

        /// <summary>
        /// Loads an image for an Xamarin.Forms.ImageSource
        /// </summary>
        /// <returns>Bitmap Image</returns>
        public static Bitmap LoadImage(ImageSource imageSource, Context context, CancellationToken cancellationToken, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            if (!(imageSource is FontImageSource fontImageSource))
            {
                // Any source other than a FontImageSource produces null rather than an exception.
                return null;
            }

            // Cancellation is checked only here, before rendering starts.
            cancellationToken.ThrowIfCancellationRequested();

            return LoadImage(fontImageSource.FontFamily, fontImageSource.Glyph, fontImageSource.Color, fontImageSource.Size, context, cancellationToken, bitmapCreator);
        }

        /// <summary>
        /// Loads an image for an Xamarin.Forms.FontImageSource
        /// </summary>
        /// <returns>Bitmap Image</returns>
        public static Bitmap LoadImage(string fontFamily, string glyph, Color color, double size, Context context, CancellationToken cancellationToken, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            if (VectorIcons.IsVectorIcon(glyph))
            {
                return GetVectorImage(glyph, color, size, context, cancellationToken, bitmapCreator);
            }
            else
            {
                using TextDrawable drawable = new TextDrawable(glyph, fontFamily);
                drawable.SetTextSize(size);
                drawable.SetTextColor(color.ToAndroid());
                var measurements = drawable.GetDimensions();
                // The drawable's right and bottom measurements serve as the bitmap's width and
                // height.
                return drawable.GetBitmap((measurements.right, measurements.bottom), bitmapCreator);
            }
        }

        /// <summary>
        /// Gets the width and height of the text image generated for this font image soruce
        /// </summary>
        /// <param name="fontImageSource">The font image source to measure</param>
        /// <returns>The font image width and height in pixels</returns>
        public static (int width, int height) Measure(FontImageSource fontImageSource)
        {
            using var drawable = new TextDrawable(fontImageSource);
            var measurement = drawable.GetDimensions();
            // Uses the same measurement as the text path of LoadImage, so callers can size layouts
            // to match that bitmap; the drawable is disposed after measuring.
            return (measurement.right, measurement.bottom);
        }

        private static Bitmap GetVectorImage(string glyph, Color color, double size, Context context, CancellationToken cancellationToken, Func<int, int, Bitmap.Config, Bitmap> bitmapCreator)
        {
            VectorDrawable vector = VectorIconHelper.GetVectorDrawable(glyph);

            if (vector == null)
            {
                // Instead of returning null, renders a fixed glyph from the material font family
                // in the error color at the requested size.
                return LoadImage(ResourceKeys.MaterialFontFamily, "\uDB80\uDEED", ResourceKeys.ErrorColor, size, context, cancellationToken, bitmapCreator);
            }

            vector.SetTint((int)color.ToAndroid());
            // SrcIn keeps the vector's shape and alpha but replaces its colors with the tint.
            vector.SetTintMode(PorterDuff.Mode.SrcIn);
            // The size is treated as dp and rounded up to whole pixels using the display metrics
            // of Xamarin.Essentials' app context rather than the context argument. For example, 24
            // dp at density 2.625 gives 63 px for each side of a square bitmap.
            var bounds = (int)System.Math.Ceiling(TypedValue.ApplyDimension(ComplexUnitType.Dip, (float)size, Xamarin.Essentials.Platform.AppContext.Resources?.DisplayMetrics));
            return vector.GetBitmap((bounds, bounds), bitmapCreator);
        }
    }
}
