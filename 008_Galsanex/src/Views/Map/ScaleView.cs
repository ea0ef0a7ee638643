/*
 * Draws a map scale bar that shows one metric and one imperial distance on the same horizontal
 * line, each with its label and a vertical end tick. Bindable properties feed Set* helpers that
 * update three shared SKPaint objects. Color changes only repaint, while font, text size and
 * thickness changes also recompute the cached layout and call InvalidateMeasure. On each paint,
 * GetMeters and GetFeet pick the largest round distance that fits the canvas width at the current
 * MapScale. The bar and labels are then drawn right-aligned when HorizontalOptions is End, and
 * left-aligned otherwise.
 */
using System;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using Xamarin.Forms;

namespace Galsanex.Views.Map
{
    public class ScaleView : SKCanvasView
    {
        #region Bindable Properties

        /// <summary>
        /// Changing the colour recolours the label fill and the line, but not the outline, then
        /// repaints.
        /// </summary>
        public static readonly BindableProperty ColorProperty =
            BindableProperty.Create(
                nameof(Color),
                typeof(Color),
                typeof(ScaleView),
                null,
                propertyChanged: (bindable, _, color) =>
                {
                    (bindable as ScaleView)?.SetColor((Color) color, true);
                });

        /// <summary>
        /// Changing the family swaps the typeface on all three paints, and through SetFontFamily
        /// recalculates the text-based layout and remeasures.
        /// </summary>
        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(
            nameof(FontFamily),
            typeof(string),
            typeof(ScaleView),
            defaultValueCreator: _ => ResourceKeys.LabelFontFamily,
            propertyChanged: (bindable, _, family) =>
            {
                (bindable as ScaleView)?.SetFontFamily(family as string, true);
            }
        );

        public static readonly BindableProperty LineThicknessProperty = BindableProperty.Create(
            nameof(LineThickness),
            typeof(double),
            typeof(SmartMap),
            3d,
            propertyChanged: (bindable, _, thickness) =>
            {
                (bindable as ScaleView)?.SetLineThickness((double) thickness, true);
            }
        );

        /// <summary>
        /// A new scale changes which distances fit, so only a repaint is needed; no layout values
        /// depend on it.
        /// </summary>
        public static readonly BindableProperty MapScaleProperty =
            BindableProperty.Create(nameof(MapScale),
                typeof(MapScale),
                typeof(ScaleView),
                null,
                propertyChanged: (bindable, _, _) =>
                {
                    (bindable as ScaleView)?.InvalidateSurface();
                });

        public static readonly BindableProperty OutlineColorProperty = BindableProperty.Create(
            nameof(OutlineColor),
            typeof(Color),
            typeof(ScaleView),
            Color.White,
            propertyChanged: (bindable, _, color) =>
            {
                (bindable as ScaleView)?.SetOutlineColor((Color) color, true);
            }
        );

        public static readonly BindableProperty TextSizeProperty = BindableProperty.Create(
            nameof(TextSize),
            typeof(double),
            typeof(SmartMap),
            20d,
            propertyChanged: (bindable, _, size) =>
            {
                (bindable as ScaleView)?.SetTextSize((double) size, true);
            }
        );

        #endregion

        /// <summary>
        /// Candidate imperial distances in ascending order, in feet. Entries from 5280 up are whole
        /// multiples of a mile, so GetFeetText can label them in miles without fractions.
        /// </summary>
        private static readonly float[] Feet =
        {
            1, 2, 5, 10, 20, 50,
            100, 200, 500,
            1000, 2000, 5280,
            10560, 26400, 52800,
            105600, 264000, 528000,    // 20, 50, 100 miles
            1056000, 2640000, 5280000, 1056e4f
        };

        /// <summary>
        /// Candidate metric distances in ascending order, in metres; the values below 1 are
        /// labelled in centimetres.
        /// </summary>
        private static readonly float[] Meters =
        {
            0.2f, 0.5f, 1f, 2f, 5f, 10f, 20f, 50f, 100f, 200f, 500f, 1000f,
            2000f, 5000f, 10000f, 20000f, 50000f, 100000f, 200000f, 500000f, 1000000f, 2000000
        };

        private const int FeetPerMile = 5280;
        /// <summary>
        /// Width of the outline stroke around label glyphs, before conversion to pixels in
        /// SetLineThickness.
        /// </summary>
        private const float TextStrokeWidth = 2f;
        private readonly SKPaint _linePaint;
        /// <summary>
        /// Short end extensions that make the outline reach past the butt ends of the line; rebuilt
        /// on every paint.
        /// </summary>
        private readonly SKPath _outlineDiffPath;
        private readonly SKPaint _outlinePaint;
        /// <summary>
        /// The bar and both ticks, stroked once with the wide outline paint and once with the line
        /// paint on top.
        /// </summary>
        private readonly SKPath _strokePath;
        private readonly SKPaint _textPaint;
        /// <summary>
        /// Layout cached by CalculatePaintParameters and read by OnMeasure and OnPaintSurface.
        /// </summary>
        private Positioning _positioning;
        private Strokes _strokes;

        public ScaleView()
        {
            _outlineDiffPath = new SKPath();
            _strokePath = new SKPath();
            _textPaint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                TextAlign = SKTextAlign.Right
            };
            _linePaint = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke
            };
            _outlinePaint = new SKPaint
            {
                IsAntialias = true, Style = SKPaintStyle.Stroke, TextAlign = SKTextAlign.Right
            };
            // The calls pass false so that nothing is invalidated during construction.
            // SetLineThickness must run before CalculatePaintParameters, because that method reads
            // _strokes.Outline. SetTextSize and SetFontFamily must also run first, because the
            // layout is measured with the current text size and typeface.
            SetLineThickness(LineThickness, false);
            SetTextSize(TextSize, false);
            SetOutlineColor(OutlineColor, false);
            SetColor(Color, false);
            SetFontFamily(FontFamily, false);
            CalculatePaintParameters();
        }

        public Color Color
        {
            get => (Color) GetValue(ColorProperty);
            set => SetValue(ColorProperty, value);
        }

        public string FontFamily
        {
            get => (string) GetValue(FontFamilyProperty);
            set => SetValue(FontFamilyProperty, value);
        }

        public double LineThickness
        {
            get => (double) GetValue(LineThicknessProperty);
            set => SetValue(LineThicknessProperty, value);
        }

        public MapScale MapScale
        {
            get => (MapScale) GetValue(MapScaleProperty);
            set => SetValue(MapScaleProperty, value);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // HorizontalOptions decides whether the bar is drawn from the right or left edge, so a
            // change needs a repaint.
            if (propertyName == HorizontalOptionsProperty.PropertyName)
            {
                InvalidateSurface();
            }
        }

        public Color OutlineColor
        {
            get => (Color) GetValue(OutlineColorProperty);
            set => SetValue(OutlineColorProperty, value);
        }

        public double TextSize
        {
            get => (double) GetValue(TextSizeProperty);
            set => SetValue(TextSizeProperty, value);
        }

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            // TotalHeight is in pixels and is converted back to device-independent units for
            // layout.
            var totalHeight = DipHelper.ToDip(_positioning.TotalHeight);

            // Explicit requests win. Otherwise the height is the computed scale height, with the
            // constraint used only when that height is not positive. For example, with text bounds
            // 14 px tall and an outline of 6 px, TotalHeight is 14*3 + 3 = 45 px before
            // conversion.
            double width = WidthRequest > 0 ? WidthRequest : widthConstraint,
                height = HeightRequest > 0 ? HeightRequest : (totalHeight > 0 ? totalHeight : heightConstraint);

            // Requests are clamped so the view never asks for more than it is offered.
            width = Math.Min(widthConstraint, width);
            height = Math.Min(heightConstraint, height);

            return new SizeRequest(new Size(width, height));
        }

        protected override void OnPaintSurface(SKPaintSurfaceEventArgs e)
        {
            var info = e.Info;
            var surface = e.Surface;
            var canvas = surface.Canvas;

            // Without a scale there are no per-pixel factors to compute lengths from, so nothing
            // is drawn.
            if (MapScale == null)
            {
                return;
            }

            canvas.Clear();

            // Both lengths are capped by the pixel width of the canvas, so each bar fits in the
            // view whenever some candidate fits.
            var (metersText, metersLineLength) = GetMeters(info.Width);
            var (feetText, feetLineLength) = GetFeet(info.Width);
            var width = info.Width;
            // Label glyphs are outlined with the thin text stroke. The same paint is switched to
            // the wider line outline before the paths are drawn.
            _outlinePaint.StrokeWidth = _strokes.Text;

            // Both text paints align right, so x is the right edge of the label. In the
            // left-aligned case, passing the text width as x puts the label's left edge at 0.
            var metersTextWidth = _textPaint.MeasureText(metersText);
            var feetTextWidth = _textPaint.MeasureText(feetText);

            var alignment = HorizontalOptions.Alignment;
            var isRightAligned = alignment == LayoutAlignment.End;

            if (isRightAligned)
            {
                // The outline pass is drawn first so the fill pass covers its inner half, which
                // leaves a halo around the glyphs.
                canvas.DrawText(metersText, width, _positioning.TopTextY, _outlinePaint);
                canvas.DrawText(metersText, width, _positioning.TopTextY, _textPaint);
            }
            else
            {
                canvas.DrawText(metersText, metersTextWidth, _positioning.TopTextY, _outlinePaint);
                canvas.DrawText(metersText, metersTextWidth, _positioning.TopTextY, _textPaint);
            }

            // Rewind clears the path but keeps its storage for reuse on the next paint.
            _strokePath.Rewind();

            if (isRightAligned)
            {
                // The bar starts half a line thickness in from the edge, then the metric tick
                // rises to just under the top label. Starting inset stops the stroke's width from
                // being clipped at the view edge.
                _strokePath.MoveTo(width - _strokes.OutlineDifference, _positioning.HorizontalLineY);
                _strokePath.LineTo(width - metersLineLength, _positioning.HorizontalLineY);
                _strokePath.LineTo(width - metersLineLength, _positioning.TextHeight + _strokes.OutlineDifference);
            }
            else
            {
                _strokePath.MoveTo(_strokes.OutlineDifference, _positioning.HorizontalLineY);
                _strokePath.LineTo(metersLineLength, _positioning.HorizontalLineY);
                _strokePath.LineTo(metersLineLength, _positioning.TextHeight + _strokes.OutlineDifference);
            }

            // The horizontal bar is extended only when the imperial length is longer. Otherwise
            // the shared segment already covers it, and the path just jumps to the imperial end
            // for its tick.
            if (feetLineLength > metersLineLength)
            {
                if (isRightAligned)
                {
                    _strokePath.MoveTo(width - metersLineLength, _positioning.HorizontalLineY);
                    _strokePath.LineTo(width - feetLineLength, _positioning.HorizontalLineY);
                }
                else
                {
                    _strokePath.MoveTo(metersLineLength, _positioning.HorizontalLineY);
                    _strokePath.LineTo(feetLineLength, _positioning.HorizontalLineY);
                }
            }
            else if (isRightAligned)
            {
                _strokePath.MoveTo(width - feetLineLength, _positioning.HorizontalLineY);
            }
            else
            {
                _strokePath.MoveTo(feetLineLength, _positioning.HorizontalLineY);
            }

            // The imperial tick runs from the bar down to twice the text height, on the opposite
            // side from the metric tick.
            if (isRightAligned)
            {
                _strokePath.LineTo(width - feetLineLength, _positioning.TextHeight * 2);
            }
            else
            {
                _strokePath.LineTo(feetLineLength, _positioning.TextHeight * 2);
            }

            // The lower label sits one text height below the bar.
            var feetTextStartY = _positioning.HorizontalLineY + _positioning.TextHeight;

            if (isRightAligned)
            {
                canvas.DrawText(feetText, width, feetTextStartY, _outlinePaint);
                canvas.DrawText(feetText, width, feetTextStartY, _textPaint);
            }
            else
            {
                canvas.DrawText(feetText, feetTextWidth, feetTextStartY, _outlinePaint);
                canvas.DrawText(feetText, feetTextWidth, feetTextStartY, _textPaint);
            }

            // Each segment continues a free end of the stroke path by OutlineDifference: the start
            // of the bar, the top of the metric tick and the bottom of the imperial tick.
            // Butt-capped strokes do not extend past their endpoints, so without these segments
            // the wider outline would not cover those ends.
            _outlineDiffPath.Rewind();

            if (isRightAligned)
            {
                _outlineDiffPath.MoveTo(width, _positioning.HorizontalLineY);
                _outlineDiffPath.LineTo(width - _strokes.OutlineDifference, _positioning.HorizontalLineY);
                _outlineDiffPath.MoveTo(width - metersLineLength, _positioning.TextHeight + _strokes.OutlineDifference);
                _outlineDiffPath.LineTo(width - metersLineLength, _positioning.TextHeight);

                _outlineDiffPath.MoveTo(width - feetLineLength, _positioning.TextHeight * 2);
                _outlineDiffPath.LineTo(width - feetLineLength, _positioning.TextHeight * 2 + _strokes.OutlineDifference);
            }
            else
            {
                _outlineDiffPath.MoveTo(0, _positioning.HorizontalLineY);
                _outlineDiffPath.LineTo(_strokes.OutlineDifference, _positioning.HorizontalLineY);
                _outlineDiffPath.MoveTo(metersLineLength, _positioning.TextHeight + _strokes.OutlineDifference);
                _outlineDiffPath.LineTo(metersLineLength, _positioning.TextHeight);

                _outlineDiffPath.MoveTo(feetLineLength, _positioning.TextHeight * 2);
                _outlineDiffPath.LineTo(feetLineLength, _positioning.TextHeight * 2 + _strokes.OutlineDifference);
            }

            // Outline is twice the line thickness, so a border of half a thickness shows on each
            // side of the line drawn over it.
            _outlinePaint.StrokeWidth = _strokes.Outline;

            canvas.DrawPath(_outlineDiffPath, _outlinePaint);

            canvas.DrawPath(_strokePath, _outlinePaint);

            // The line is drawn last so it sits on top of its outline.
            canvas.DrawPath(_strokePath, _linePaint);
        }

        /// <summary>
        /// Derives the vertical layout from the height of a sample string that mixes digits and the
        /// unit letters. The top label's baseline is at h, the bar at 1.5h, the imperial tick ends
        /// at 2h and the lower label's baseline at 2.5h, where h is the measured bounds height. The
        /// total height 3h plus half the outline width leaves room for the lower label and for the
        /// outline.
        /// </summary>
        private void CalculatePaintParameters()
        {
            SKRect bounds = default;
            var testText = "1234567890kmift";
            _outlinePaint.MeasureText(testText, ref bounds);
            var textHeight = bounds.Height + bounds.Height / 2;
            _positioning = new Positioning(
                bounds.Height * 3 + _strokes.Outline / 2,
                bounds.Height,
                bounds.Height,
                textHeight + bounds.Height + bounds.Height / 2,
                textHeight
            );
        }

        /// <summary>
        /// Scans the table from the largest entry down and stops at the first distance whose pixel
        /// length is at most maxWidth. For example, with FeetPerPixel 10 and maxWidth 300, 5280
        /// gives 528 px, which is too long, and 2000 gives 200 px, so the result is "2000 ft" at
        /// 200 px. If no entry fits, the loop ends at Feet[0] and returns that entry's length even
        /// when it exceeds maxWidth.
        /// </summary>
        private (string Text, float Width) GetFeet(float maxWidth)
        {
            float result = 0;
            var index = Feet.Length;
            var length = maxWidth + 1;

            while (length > maxWidth && index > 0)
            {
                result = Feet[--index];
                // Abs keeps the length positive when the scale factor is negative.
                length = (float) Math.Abs(result / MapScale.FeetPerPixel);
            }

            var text = GetFeetText(result);

            return (text, length);
        }

        /// <summary>
        /// The cast to int happens before the division, so miles come from integer division; for
        /// example, 26400 becomes 5 mi.
        /// </summary>
        private string GetFeetText(double distance)
        {
            return distance < FeetPerMile
                ? $"{(int) distance} ft"
                : $"{(int) distance / FeetPerMile} mi";
        }

        /// <summary>
        /// Works the same way as GetFeet, using the metric table and MetersPerPixel.
        /// </summary>
        private (string Text, float Width) GetMeters(float maxWidth)
        {
            float result = 0;
            var index = Meters.Length;
            var length = maxWidth + 1;

            while (length > maxWidth && index > 0)
            {
                result = Meters[--index];
                length = (float) Math.Abs(result / MapScale.MetersPerPixel);
            }

            var text = GetMetersText(result);

            return (text, length);
        }

        /// <summary>
        /// Distances below 1 m are shown in centimetres, those below 1000 m in metres, and the rest
        /// in whole kilometres; for example, 0.5 becomes 50 cm and 5000 becomes 5 km.
        /// </summary>
        private string GetMetersText(double distance)
        {
            return distance < 1
                ? $"{(int) (distance * 100)} cm"
                : distance < 1000
                    ? $"{(int) distance} m"
                    : $"{(int) distance / 1000} km";
        }

        private void SetColor(Color color, bool invalidate)
        {
            _textPaint.Color = color.ToSKColor();
            _linePaint.Color = color.ToSKColor();

            if (invalidate)
            {
                InvalidateSurface();
            }
        }

        /// <summary>
        /// The outline paint also gets the typeface because it draws the label halos.
        /// </summary>
        private void SetFontFamily(string fontFamily, bool invalidate)
        {
            var typeface = SKTypeface.FromFamilyName(fontFamily);

            _textPaint.Typeface = typeface;
            _outlinePaint.Typeface = typeface;
            _linePaint.Typeface = typeface;

            if (invalidate)
            {
                CalculatePaintParameters();
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// The outline and line stroke widths set here are temporary, because OnPaintSurface
        /// overwrites the outline width from _strokes on every paint.
        /// </summary>
        private void SetLineThickness(double thickness, bool invalidate)
        {
            var pixelThickness = (float) thickness.ToPixels();

            _outlinePaint.StrokeWidth = pixelThickness;
            _linePaint.StrokeWidth = pixelThickness;

            // The Strokes values in order are line width, outline width at twice that, the end
            // extension at half, and the text outline converted from TextStrokeWidth. For example,
            // 3 px gives 3, 6, 1.5 and the converted text stroke.
            _strokes = new Strokes(
                pixelThickness,
                pixelThickness * 2,
                pixelThickness / 2,
                (float) ((double) TextStrokeWidth).ToPixels()
            );

            if (invalidate)
            {
                CalculatePaintParameters();
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// This affects both the glyph halos and the line border, because one paint draws both.
        /// </summary>
        private void SetOutlineColor(Color color, bool invalidate)
        {
            _outlinePaint.Color = color.ToSKColor();

            if (invalidate)
            {
                InvalidateSurface();
            }
        }

        /// <summary>
        /// The line paint also gets the size, although only the two text paints draw labels.
        /// </summary>
        private void SetTextSize(double size, bool invalidate)
        {
            var pixelSize = (float) size.ToPixels();

            _linePaint.TextSize = pixelSize;
            _textPaint.TextSize = pixelSize;
            _outlinePaint.TextSize = pixelSize;

            if (invalidate)
            {
                CalculatePaintParameters();
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Pixel offsets from the top of the canvas used for the labels, bar and ticks.
        /// </summary>
        private record Positioning(
            float TotalHeight,
            float TextHeight,
            float TopTextY,
            float BottomTextY,
            float HorizontalLineY
        );

        /// <summary>
        /// Stroke widths in pixels; OutlineDifference is half the line width, so outlined ends
        /// stick out by the same margin as the sides.
        /// </summary>
        private record Strokes(float Line, float Outline, float OutlineDifference, float Text);
    }
}
