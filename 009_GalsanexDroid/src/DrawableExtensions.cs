/*
 * Turns an Android drawable into a bitmap. When no size is asked for and the drawable already
 * wraps a bitmap, it returns a copy of that bitmap. Otherwise it draws the drawable onto a new
 * ARGB_8888 bitmap of the requested size, or of the drawable's own intrinsic size. The caller can
 * supply the bitmap factory, such as a pool allocator, and `Bitmap.CreateBitmap` is used when none
 * is given.
 */
using System;
using Android.Graphics;
using Android.Graphics.Drawables;

namespace Galsanex.Droid
{
    public static class DrawableExtensions
    {
        public static Bitmap? GetBitmap(this Drawable drawable,
            (int Width, int Height)? dimensions = null,
            Func<int, int, Bitmap.Config, Bitmap>? bitmapCreator = null)
        {
            if (dimensions == null && drawable is BitmapDrawable bitmapDrawable && bitmapDrawable.Bitmap != null)
            {
                // The copy passes `false` for mutability, so the caller gets its own immutable
                // bitmap that doesn't share pixels with the drawable's bitmap.
                return bitmapDrawable.Bitmap.Copy(Bitmap.Config.Argb8888, false);
            }
            
            int width = dimensions?.Width ?? drawable.IntrinsicWidth;
            int height = dimensions?.Height ?? drawable.IntrinsicHeight;
            bitmapCreator ??= Bitmap.CreateBitmap;
            Bitmap bitmap;
            // Drawables with no intrinsic size report -1, and `CreateBitmap` rejects non-positive
            // sizes, so a 1x1 bitmap is used instead.
            if (width <= 0 || height <= 0) //Can happen if a vector drawable is used
            {
                bitmap = bitmapCreator(1, 1, Bitmap.Config.Argb8888!);
            }
            else
            {
                bitmap = bitmapCreator(width, height, Bitmap.Config.Argb8888!);
            }
            using Canvas canvas = new(bitmap);
            canvas.DrawColor(Color.Transparent);
            // The bounds are taken from the canvas rather than from width and height, so in the
            // 1x1 fallback the drawable is scaled down to that single pixel.
            drawable.SetBounds(0, 0, canvas.Width, canvas.Height);
            drawable.Draw(canvas);
            return bitmap;
        }
    }
}
