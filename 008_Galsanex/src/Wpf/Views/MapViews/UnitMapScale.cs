/*
 * Draws a scale bar on the map: a bracket-shaped line and a centred label showing a round distance
 * in metres, kilometres, feet or miles. Each measure pass reads the map's pixels-per-metre at its
 * centre. It rounds the distance covered by MinWidth pixels up to 2, 5 or 10 times a power of ten
 * and sizes the bar to match. Viewport changes invalidate the measure, so the bar follows pan and
 * zoom. RenderToImageSource briefly moves the line and label into an offscreen Grid, rasterizes
 * them and then puts them back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using DorneBex.Core.Units;
using MapControl;

namespace Galsanex.Wpf.Views.MapViews
{
    /// <summary>
    /// A map scale that supports a specific unit of measure (feet or meters)
    /// </summary>
    public class UnitMapScale : MapPanel
    {
        public static readonly DependencyProperty PaddingProperty = MapControl.DependencyPropertyHelper.Register<MapScale, Thickness>(
            nameof(Padding), new Thickness(4.0));

        public static readonly DependencyProperty StrokeThicknessProperty = MapControl.DependencyPropertyHelper.Register<MapScale, double>(
            nameof(StrokeThickness), 1.0);

        /// <summary>
        /// There is no change callback. MeasureOverride reads the unit system, so a new value shows
        /// on the next measure pass.
        /// </summary>
        public static readonly DependencyProperty UnitSystemProperty =
            DependencyProperty.Register(nameof(UnitSystem), typeof(UnitSystem), typeof(UnitMapScale), new PropertyMetadata(UnitSystem.Imperial));

        /// <summary>
        /// The callback copies the brush onto both the line and the label. There is no default
        /// value.
        /// </summary>
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register(nameof(Foreground), typeof(Brush), typeof(UnitMapScale), new PropertyMetadata(OnDependencyPropertyChanged));

        private readonly TextBlock _label = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly Polyline _line = new();

        private static void OnDependencyPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var map = (UnitMapScale) d;

            if (e.Property == ForegroundProperty)
                map.OnForegroundPropertyChanged((Brush) e.NewValue);
        }

        private void OnForegroundPropertyChanged(Brush foreground)
        {
            _line.Stroke = foreground;
            _label.Foreground = foreground;
        }

        public UnitMapScale()
        {
            // MinWidth is the pixel length the measure pass starts from before rounding to a round
            // distance.
            MinWidth = 100d;
            Children.Add(_line);
            Children.Add(_label);
        }
        public Brush Foreground
        {
            get => (Brush) GetValue(ForegroundProperty);
            set => SetValue(ForegroundProperty, value);
        }
        public UnitSystem UnitSystem
        {
            get => (UnitSystem) GetValue(UnitSystemProperty);
            set => SetValue(UnitSystemProperty, value);
        }

        public Thickness Padding
        {
            get => (Thickness) GetValue(PaddingProperty);
            set => SetValue(PaddingProperty, value);
        }

        public double StrokeThickness
        {
            get => (double) GetValue(StrokeThicknessProperty);
            set => SetValue(StrokeThicknessProperty, value);
        }
        protected override void SetParentMap(MapBase map)
        {
            base.SetParentMap(map);
            // The line's stroke thickness follows this control's StrokeThickness through a
            // binding, which is set once the control is attached to a map.
            _line.SetBinding(Shape.StrokeThicknessProperty, new Binding { Source = this, Path = new PropertyPath(nameof(StrokeThickness)), });
        }
        protected override Size MeasureOverride(Size availableSize)
        {

            // The incoming size is discarded, because the control sizes itself from the scale.
            // Without a map it measures as zero.
            availableSize = new Size();

            if (ParentMap == null)
                return availableSize;

            var center = ParentMap.Center ?? new Location(0, 0);

            // center scale X is in pixels per meter on the map surface
            var scaleX = ParentMap.GetScale(center).X;

            if (double.IsNaN(scaleX) || double.IsInfinity(scaleX) || scaleX <= 0)
            {
                // If the map returns no usable scale, an estimate is built from the zoom and the
                // cosine of the latitude. The cosine is forced to 1 when it is zero or negative,
                // so the division stays positive.
                var cos = Math.Cos(center.Latitude * Math.PI / 180.0);

                if (cos <= 0)
                    cos = 1;

                scaleX = Math.Pow(2, ParentMap.ZoomLevel) * 256 / (4.007501668557849E7 * cos);

                if (double.IsNaN(scaleX) || double.IsInfinity(scaleX) || scaleX <= 0)
                {
                    return availableSize;
                }
            }

            var inMiles = false;

            // distance measured in feet, since this is easier for users to read if the distance is less than a mile
            var multiplier = UnitSystem == UnitSystem.Metric ? 1.0 : 3.2808399;
            // Example: Imperial units, MinWidth 100 and 0.5 px/m give 100 / 0.5 × 3.2808399 ≈ 656
            // ft.
            var length = MinWidth / scaleX * multiplier;

            // hit a distance in miles? Use miles instead
            if (UnitSystem == UnitSystem.Imperial && length > 2000)
            {
                // At 0.05 px/m the raw length is about 6562 ft, which becomes about 1.24 mi. The
                // multiplier becomes feet per metre divided by 5280, so the width conversion below
                // stays consistent.
                length = length / 5280d;

                multiplier = multiplier / 5280d;

                inMiles = true;
            }

            // find the extent to which the scale factor is less or equal to one significant digit
            var p = Math.Pow(10.0, Math.Floor(Math.Log10(length)));

            // the graphic representation looks better if it has exactly one, two or five significant digits
            if (length / p < (UnitSystem == UnitSystem.Imperial ? 3 : 2))
                length = 2 * p;
            else if (length / p < 5.0)
                length = 5 * p;
            else
                length = 10 * p;

            // The rounded length is turned back into pixels. For example, 1000 / 3.2808399 × 0.5 +
            // 1 ≈ 153.4 px wide.
            double width = length / multiplier * scaleX + StrokeThickness;

            availableSize.Width = width + Padding.Left + Padding.Right;

            var labelHeight = 1.25 * _label.FontSize + StrokeThickness;

            availableSize.Height = labelHeight + Padding.Top + Padding.Bottom;

            // The half-stroke insets keep the line inside the padding.
            var left = Padding.Left + StrokeThickness / 2d;
            var right = availableSize.Width - Padding.Right - StrokeThickness / 2d;
            var center1 = availableSize.Height / 2d;
            var bottom = availableSize.Height - Padding.Bottom - StrokeThickness / 2d;

            // The four points draw a bracket: two ticks from mid-height down to the bottom, joined
            // along the bottom.
            _line.Points = new PointCollection
            {
                new Point(left, center1),
                new Point(left, bottom),
                new Point(right, bottom),
                new Point(right, center1),
            };

            if (double.IsNaN(availableSize.Height) || double.IsNaN(availableSize.Width ) ||
                double.IsInfinity(availableSize.Height) || double.IsInfinity(availableSize.Width))
            {
                return new Size();
            }

            _line.Measure(availableSize);

            _label.Text = GetDistanceUnitText(length, inMiles);
            // The label fills the whole control, and its centre alignment puts the text over the
            // bracket.
            _label.Width = availableSize.Width;
            _label.Height = availableSize.Height;

            _label.Measure(availableSize);

            return availableSize;
        }

        /// <summary>
        /// Renders the visible scale graphic to a bitmap.
        /// The returned image preserves the original logical size (WPF units) so consumers can crop or
        /// compose it with other elements while maintaining DPI awareness.
        /// </summary>
        /// <param name="renderScale">Multiplier applied when rasterizing. Values of 0 or less are treated as 1.</param>
        public BitmapSource RenderToImageSource(double renderScale)
        {
            if (renderScale <= 0)
            {
                renderScale = 1.0;
            }

            var logicalWidth = RenderSize.Width;
            var logicalHeight = RenderSize.Height;

            // Pixel size is logical size times scale, rounded up. A 153.4 × 30 bar at scale 2
            // gives 307 × 60 pixels.
            var pixelWidth = (int) Math.Ceiling(logicalWidth * renderScale);
            var pixelHeight = (int) Math.Ceiling(logicalHeight * renderScale);

            // A control with no render size yet gives zero pixels, and null is returned.
            if (pixelWidth <= 0 || pixelHeight <= 0)
            {
                return null;
            }

            // Detach children so we can temporarily embed them inside an offscreen container.
            Children.Remove(_line);
            Children.Remove(_label);

            var container = new Grid
            {
                Width = logicalWidth,
                Height = logicalHeight,
                Background = Brushes.Transparent,
                Effect = Effect,
            };

            container.Children.Add(_line);
            container.Children.Add(_label);

            try
            {
                container.Measure(new Size(logicalWidth, logicalHeight));
                container.Arrange(new Rect(0, 0, logicalWidth, logicalHeight));
                container.UpdateLayout();

                var bitmap = new RenderTargetBitmap(
                    pixelWidth,
                    pixelHeight,
                    96.0 * renderScale,
                    96.0 * renderScale,
                    PixelFormats.Pbgra32);

                bitmap.Render(container);
                // Freezing makes the bitmap read-only, so it can be used from other threads.
                bitmap.Freeze();

                return bitmap;
            }
            finally
            {
                // Restore the original visual tree.
                container.Children.Remove(_line);
                container.Children.Remove(_label);
                container.Effect = null;

                Children.Add(_line);
                Children.Add(_label);

                // The children went through another layout pass in the container, so the panel
                // measures them again.
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Metric lengths below 1000 show in metres, otherwise in whole kilometres (2000 shows as 2
        /// km). Miles below 1 keep one decimal, such as 0.5. Other imperial lengths show whole feet
        /// or whole miles.
        /// </summary>
        private string GetDistanceUnitText(double length, bool inMiles)
        {
            if (UnitSystem == UnitSystem.Metric)
            {
                if (length < 1000)
                {
                    return $"{length:0} {Unit.Meter.ToShortString()}";
                }

                return $"{length / 1000d:0} {Unit.Kilometer.ToShortString()}";
            }

            if (inMiles && length < 1)
            {
                return $"{length:0.0} {Unit.Mile.ToShortString()}";
            }

            if (!inMiles)
            {
                return $"{length:0} {Unit.Feet.ToShortString()}";
            }

            return $"{length:0} {Unit.Mile.ToShortString()}";
        }

        /// <summary>
        /// The scale depends on the map centre and zoom, so every viewport change triggers a new
        /// measure.
        /// </summary>
        protected override void OnViewportChanged(ViewportChangedEventArgs e)
        {
            InvalidateMeasure();
        }
    }
}
