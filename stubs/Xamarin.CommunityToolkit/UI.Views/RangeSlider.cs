// Stand-in for Xamarin.CommunityToolkit: RangeSlider holds a lower and an upper value inside
// [MinimumValue, MaximumValue], snapped to StepValue, and shows them as labels over a track.
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class RangeSlider : ContentView
    {
        public static readonly BindableProperty MinimumValueProperty = Create(nameof(MinimumValue), typeof(double), 0d);
        public static readonly BindableProperty MaximumValueProperty = Create(nameof(MaximumValue), typeof(double), 1d);
        public static readonly BindableProperty StepValueProperty = Create(nameof(StepValue), typeof(double), 0d);
        public static readonly BindableProperty LowerValueProperty = Create(nameof(LowerValue), typeof(double), 0d, BindingMode.TwoWay);
        public static readonly BindableProperty UpperValueProperty = Create(nameof(UpperValue), typeof(double), 1d, BindingMode.TwoWay);
        public static readonly BindableProperty ThumbSizeProperty = Create(nameof(ThumbSize), typeof(double), -1d);
        public static readonly BindableProperty LowerThumbSizeProperty = Create(nameof(LowerThumbSize), typeof(double), -1d);
        public static readonly BindableProperty ThumbColorProperty = Create(nameof(ThumbColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ThumbBorderColorProperty = Create(nameof(ThumbBorderColor), typeof(Color), Color.Default);
        public static readonly BindableProperty TrackColorProperty = Create(nameof(TrackColor), typeof(Color), Color.Default);
        public static readonly BindableProperty TrackBorderColorProperty = Create(nameof(TrackBorderColor), typeof(Color), Color.Default);
        public static readonly BindableProperty TrackHighlightColorProperty = Create(nameof(TrackHighlightColor), typeof(Color), Color.Default);
        public static readonly BindableProperty TrackHighlightBorderColorProperty = Create(nameof(TrackHighlightBorderColor), typeof(Color), Color.Default);
        public static readonly BindableProperty ValueLabelStringFormatProperty = Create(nameof(ValueLabelStringFormat), typeof(string), "{0:0.##}");
        public static readonly BindableProperty LowerValueLabelStyleProperty = Create(nameof(LowerValueLabelStyle), typeof(Style), null);
        public static readonly BindableProperty UpperValueLabelStyleProperty = Create(nameof(UpperValueLabelStyle), typeof(Style), null);

        private readonly Label _lowerLabel = new() { HorizontalOptions = LayoutOptions.Start };
        private readonly Label _upperLabel = new() { HorizontalOptions = LayoutOptions.End };
        /// <summary>
        /// Only the two value labels and a flat track are drawn. There are no thumbs to drag, so
        /// LowerValue and UpperValue change only when code or a binding sets them, and the thumb
        /// size and color properties are stored but have no effect. The toolkit's RangeSlider draws
        /// two thumbs that the user drags.
        /// </summary>
        private readonly BoxView _track = new() { HeightRequest = 4, VerticalOptions = LayoutOptions.Center };

        public RangeSlider()
        {
            var grid = new Grid();
            grid.Children.Add(_track);
            grid.Children.Add(_lowerLabel);
            grid.Children.Add(_upperLabel);
            Content = grid;
            Update();
        }

        public double MinimumValue { get => (double)GetValue(MinimumValueProperty); set => SetValue(MinimumValueProperty, value); }

        public double MaximumValue { get => (double)GetValue(MaximumValueProperty); set => SetValue(MaximumValueProperty, value); }

        public double StepValue { get => (double)GetValue(StepValueProperty); set => SetValue(StepValueProperty, value); }

        public double LowerValue { get => (double)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }

        public double UpperValue { get => (double)GetValue(UpperValueProperty); set => SetValue(UpperValueProperty, value); }

        public double ThumbSize { get => (double)GetValue(ThumbSizeProperty); set => SetValue(ThumbSizeProperty, value); }

        public double LowerThumbSize { get => (double)GetValue(LowerThumbSizeProperty); set => SetValue(LowerThumbSizeProperty, value); }

        public Color ThumbColor { get => (Color)GetValue(ThumbColorProperty); set => SetValue(ThumbColorProperty, value); }

        public Color ThumbBorderColor { get => (Color)GetValue(ThumbBorderColorProperty); set => SetValue(ThumbBorderColorProperty, value); }

        public Color TrackColor { get => (Color)GetValue(TrackColorProperty); set => SetValue(TrackColorProperty, value); }

        public Color TrackBorderColor { get => (Color)GetValue(TrackBorderColorProperty); set => SetValue(TrackBorderColorProperty, value); }

        public Color TrackHighlightColor { get => (Color)GetValue(TrackHighlightColorProperty); set => SetValue(TrackHighlightColorProperty, value); }

        public Color TrackHighlightBorderColor { get => (Color)GetValue(TrackHighlightBorderColorProperty); set => SetValue(TrackHighlightBorderColorProperty, value); }

        public string ValueLabelStringFormat { get => (string)GetValue(ValueLabelStringFormatProperty); set => SetValue(ValueLabelStringFormatProperty, value); }

        public Style LowerValueLabelStyle { get => (Style)GetValue(LowerValueLabelStyleProperty); set => SetValue(LowerValueLabelStyleProperty, value); }

        public Style UpperValueLabelStyle { get => (Style)GetValue(UpperValueLabelStyleProperty); set => SetValue(UpperValueLabelStyleProperty, value); }

        private static BindableProperty Create(string name, Type type, object defaultValue, BindingMode mode = BindingMode.OneWay) =>
            BindableProperty.Create(name, type, typeof(RangeSlider), defaultValue, mode, propertyChanged: (b, o, n) => ((RangeSlider)b).Update());

        private bool _updating;

        /// <summary>Keeps both values inside the range, on a step and in order, then refreshes the labels and track.</summary>
        private void Update()
        {
            if (_updating)
            {
                return;
            }

            _updating = true;
            try
            {
                var lower = Snap(LowerValue);
                var upper = Math.Max(lower, Snap(UpperValue));
                if (lower != LowerValue)
                {
                    LowerValue = lower;
                }

                if (upper != UpperValue)
                {
                    UpperValue = upper;
                }

                _lowerLabel.Text = string.Format(ValueLabelStringFormat ?? "{0}", lower);
                _upperLabel.Text = string.Format(ValueLabelStringFormat ?? "{0}", upper);
                _lowerLabel.Style = LowerValueLabelStyle;
                _upperLabel.Style = UpperValueLabelStyle;
                // The whole track takes TrackHighlightColor, and TrackColor and both border colors
                // are never applied. The toolkit's RangeSlider paints a TrackColor track and
                // highlights only the part between the thumbs.
                _track.Color = TrackHighlightColor;
            }
            finally
            {
                _updating = false;
            }
        }

        private double Snap(double value)
        {
            var min = Math.Min(MinimumValue, MaximumValue);
            var max = Math.Max(MinimumValue, MaximumValue);
            if (StepValue > 0)
            {
                value = min + Math.Round((value - min) / StepValue) * StepValue;
            }

            return Math.Clamp(value, min, max);
        }
    }
}
