/*
 * Draws a single font glyph as an Android drawable, sized to a square and tinted with one paint.
 * The sizing methods all lead into SizePx, which records the size and sets the bounds. Draw then
 * uses the bound height as the text size and centres the glyph vertically. Color, size and style
 * setters return the same instance so they can be chained, and the color and size setters
 * invalidate the drawable. Alpha is kept apart from the paint so SetState can halve it for
 * disabled states without losing the full value.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Content.Res;
using Android.Text;
using Galsanex.Resources;
using Xamarin.Essentials;
using Java.Lang;
using Galsanex.Droid.Map;

namespace Galsanex.Droid
{
    /// Icon for font images
    public class FontIconDrawable : Drawable
    {
        /// <summary>
        /// Default size in dp used by ActionBarSize; at a display density of 3 it becomes 60 px.
        /// </summary>
        public static int ANDROID_ACTIONBAR_ICON_SIZE_DP = 20;
        private readonly Android.Content.Context context;
        private readonly string icon;
        private readonly TextPaint paint;
        private int alpha = 255;
        /// <summary>
        /// -1 means no intrinsic size, so IntrinsicWidth and IntrinsicHeight report -1 until one of
        /// the sizing methods runs.
        /// </summary>
        private int size = -1;
        public FontIconDrawable(Android.Content.Context context, string icon, Typeface typeface)
        {
            this.context = context;
            this.icon = icon;
            paint = new TextPaint();
            paint.SetTypeface(typeface);
            paint.SetStyle(Paint.Style.FillAndStroke);
            paint.TextAlign = Paint.Align.Center;
            paint.UnderlineText = false;
            paint.Color = Android.Graphics.Color.White;
            paint.AntiAlias = true;
            paint.Alpha = 255;
            paint.BgColor = (int)Android.Graphics.Color.White;
        }

        public override int IntrinsicHeight => size;

        public override int IntrinsicWidth => size;

        public override bool IsStateful => true;

        public override int Opacity => 255;

        public FontIconDrawable ActionBarSize()
        {
            return SizeDp(ANDROID_ACTIONBAR_ICON_SIZE_DP);
        }

        public FontIconDrawable SizeRes(int dimenRes)
        {
            int size = context.Resources.GetDimensionPixelSize(dimenRes);
            return SizePx(size);
        }

        public FontIconDrawable SizeDp(int size)
        {
            return SizePx(DpToPx(context.Resources, size));
        }

        public static int DpToPx(Android.Content.Res.Resources res, int dp)
        {
            // ApplyDimension multiplies by the display density and the cast truncates, so 20 dp at
            // density 2.625 gives 52.5, stored as 52.
            return (int)TypedValue.ApplyDimension(ComplexUnitType.Dip, dp, res.DisplayMetrics);
        }

        public FontIconDrawable SizePx(int size)
        {
            // The bounds are square and start at the origin, and Draw derives both the text size
            // and the horizontal centre from them.
            this.size = size;
            SetBounds(0, 0, size, size);
            InvalidateSelf();
            return this;
        }

        public FontIconDrawable Color(int color)
        {
            // Setting the paint color also replaces its alpha with the color's own alpha, until
            // the next SetAlpha or SetState.
            paint.Color = new Android.Graphics.Color(color);
            InvalidateSelf();
            return this;
        }

        public FontIconDrawable ColorRes(int colorRes)
        {
            paint.Color = context.Resources.GetColor(colorRes, null);
            InvalidateSelf();
            return this;
        }

        public override void Draw(Canvas canvas)
        {
            // The font size follows the current bounds, so the glyph scales with whatever SizePx
            // or the host has set.
            paint.TextSize = Bounds.Height();
            var bounds = new Rect();
            var textToDraw = icon;
            paint.GetTextBounds(textToDraw, 0, 1, bounds);

            // This baseline centres the glyph's bounding box vertically. With a bounds height of
            // 60 and text bounds from top -30 to bottom 10 (height 40), y = (60 - 40) / 2 + 40 -
            // 10 = 40, so the glyph spans 10 to 50.
            float y = (Bounds.Height() - (float)bounds.Height()) / 2f + bounds.Height() - bounds.Bottom;
            canvas.DrawText(textToDraw, Bounds.Width() / 2f, y, paint);
        }

        public override bool SetState(int[] stateSet)
        {
            int initialColor = paint.Alpha;
            // The value is derived from the stored alpha, not the paint's, so repeated disabled
            // states don't compound. A stored 255 becomes 127 by integer division.
            int stateAlpha = IsEnabled(stateSet) ? alpha : alpha / 2;
            paint.Alpha = stateAlpha;

            // The result reports whether the visible alpha changed, which tells the caller a
            // redraw is needed.
            return initialColor != stateAlpha;
        }

        public static bool IsEnabled(int[] stateSet)
        {
            // The drawable counts as enabled only if the state set contains the enabled attribute,
            // so an empty set counts as disabled.
            foreach (int state in stateSet)
                if (state == Android.Resource.Attribute.StateEnabled)
                    return true;
            return false;
        }

        public override void SetAlpha(int alpha)
        {
            this.alpha = alpha;
            paint.Alpha = alpha;
        }

        public override void SetColorFilter(ColorFilter cf)
        {
            paint.SetColorFilter(cf);
        }

        public override void ClearColorFilter()
        {
            paint.SetColorFilter(null);
        }

        public void SetStyle(Paint.Style style)
        {
            paint.SetStyle(style);
        }
    }
}
