/*
 * Draws a text string with a chosen font, an optional outline and an optional tint. With no
 * outline and no tint it calls DrawText directly. Otherwise it turns the text into a Path, strokes
 * the path, then fills it through a SrcIn tint filter. GetDimensions gives the size that Draw
 * positions the text within.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using System;
using Xamarin.Forms.Platform.Android;
using XamarinColorExtensions = Xamarin.Forms.Platform.Android.ColorExtensions;
using XamarinColor = Xamarin.Forms.Color;
using Color = Android.Graphics.Color;

namespace Galsanex.Droid.Map
{
    /// <summary>
    /// Used for user defined styles, single Glyph text
    /// </summary>
    internal sealed class TextDrawable : Drawable
    {
        private const float LabelFontSize = 12f;
        /// <summary>
        /// The 0.08 factor is passed through DipHelper.ToPixels. SetTextSize uses the result to
        /// shrink sizes for fonts other than the Material font family.
        /// </summary>
        private static readonly double MaterialMarginRatio = DipHelper.ToPixels(0.08);
        /// <summary>
        /// Lazy, so the 12-dip default is converted to pixels once, on first construction.
        /// </summary>
        private static readonly Lazy<float> ScaledFontSize = new Lazy<float>(() => (float)DipHelper.ToPixels(LabelFontSize));
        private readonly Paint _strokePaint;
        private readonly string _text;
        private readonly Paint _textPaint;
        private Color _textColor;
        private Color? _tint;
        private readonly bool _scaleText;

        public TextDrawable(Xamarin.Forms.FontImageSource fontImageSource) :
            this(fontImageSource.Glyph, fontImageSource.FontFamily)
        {
            // Replaces the default text size with the FontImageSource size.
            SetTextSize(fontImageSource.Size);
            SetTextColor(XamarinColorExtensions.ToAndroid(fontImageSource.Color));
        }

        public TextDrawable(string text, string fontFamily)
        {
            _textColor = XamarinColorExtensions.ToAndroid(ResourceKeys.OnSurfaceColor);
            // True for every font family except the Material one.
            _scaleText = !string.Equals(fontFamily, ResourceKeys.MaterialFontFamily);
            _text = text;

            _textPaint = new Paint();
            _textPaint.SetStyle(Paint.Style.Fill);
            _textPaint.TextSize = ScaledFontSize.Value;
            _textPaint.TextAlign = Paint.Align.Left;
            _textPaint.AntiAlias = true;

            _textPaint.SetTypeface(FontHelper.GetTypeface(fontFamily));

            _strokePaint = new Paint();
            _strokePaint.SetStyle(Paint.Style.Stroke);
            // Zero width means no outline until SetStrokeWidth sets a positive value.
            _strokePaint.StrokeWidth = 0;
            _strokePaint.AntiAlias = true;
            _strokePaint.StrokeJoin = Paint.Join.Round;
            _strokePaint.StrokeCap = Paint.Cap.Round;
        }

        public override int Opacity => -3;

        public override void Draw(Canvas canvas)
        {
            (int width, int textHeight, int extraPadding) = GetDimensions();
            float left = Bounds.Left;
            // DrawText and GetTextPath take a baseline y, so the top is moved down by the
            // ascent-based padding to keep glyphs inside the bounds.
            float top = Bounds.Top + extraPadding;

            _textPaint.Color = _textColor;
            bool needsStroke = NeedsStroke();
            if (!needsStroke && !_tint.HasValue)
            {
                canvas.DrawText(_text, left, top, _textPaint);
                return;
            }

            var path = new Path();
            // The path moves right by half the stroke width so the outer half of the outline stays
            // inside the measured width. For example, a 4 px stroke shifts the path by 2 px,
            // rounded to a whole pixel.
            float strokeWidthOffset = needsStroke ? _strokePaint.StrokeWidth / 2f : 0f;
            left = (float)Math.Round(left + strokeWidthOffset);
            _textPaint.GetTextPath(_text, 0, _text.Length, left, top, path);

            if (NeedsStroke())
            {
                canvas.DrawPath(path, _strokePaint);
            }

            // SrcIn keeps the glyph shape but replaces its color with the tint. Without a tint the
            // filter is cleared, because the same paint is used on every draw.
            _textPaint.SetColorFilter(_tint.HasValue ? new PorterDuffColorFilter(_tint.Value, PorterDuff.Mode.SrcIn) : null);
            canvas.DrawPath(path, _textPaint);
        }

        /// <summary>
        /// Calculate the dimensions required for this Drawable
        /// </summary>
        /// <returns>Tuple of the Width, Height and Extra padding values</returns>
        public (int width, int height, int extraPadding) GetDimensions()
        {
            // Null or empty text gives a zero size.
            if (string.IsNullOrEmpty(_text))
            {
                return (0, 0, 0);
            }

            float strokeWidth = NeedsStroke() ? _strokePaint.StrokeWidth : 0f;
            var width = (int)Math.Round(_textPaint.MeasureText(_text) + strokeWidth);

            //Ensure static padding between all edges by peeking into glyph bounds
            var extraPadding = (int)Math.Round(-_textPaint.Ascent() + strokeWidth);
            var height = (int)Math.Round(extraPadding + _textPaint.Descent() + strokeWidth);

            return (width, height, extraPadding);
        }

        public override void SetAlpha(int alpha)
        {
            _textPaint.Alpha = alpha;
            _strokePaint.Alpha = alpha;
        }

        /// <summary>
        /// Color filters passed in are not applied; only SetTint changes the drawn color.
        /// </summary>
        public override void SetColorFilter(ColorFilter colorFilter)
        {
        }

        public void SetStrokeColor(Color color)
        {
            _strokePaint.Color = color;
        }

        /// <summary>
        /// Takes the width in dips. Any value above zero turns the outline on.
        /// </summary>
        public void SetStrokeWidth(double strokeWidth)
        {
            _strokePaint.StrokeWidth = (float)DipHelper.ToPixels(strokeWidth);
        }

        public void SetTextColor(Color color)
        {
            _textColor = color;
        }

        public void SetTextSize(double textSize)
        {
            // With scaling on, the pixel size loses its MaterialMarginRatio share and is floored.
            // For example, 30 px with a ratio of 0.2 becomes 30 − 6 = 24.
            textSize = (float)DipHelper.ToPixels(textSize);

            if (_scaleText)
            {
                textSize = Math.Floor(textSize - (textSize * MaterialMarginRatio));
            }

            _textPaint.TextSize = (float)textSize;
        }

        /// <summary>
        /// The stored tint is applied on the next Draw and overrides the text color for the fill
        /// only.
        /// </summary>
        public override void SetTint(int tintColor)
        {
            _tint = new Color(tintColor);
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (!disposing)
            {
                return;
            }

            _strokePaint.Dispose();
            _textPaint.Dispose();
        }

        private bool NeedsStroke() => _strokePaint.StrokeWidth > 0;
    }
}
