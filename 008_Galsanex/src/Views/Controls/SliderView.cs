/*
 * Bundles the settings of a captioned slider as bindable properties for its control template to
 * bind to. It has no logic of its own and does not check that Minimum is below Maximum or that
 * Value lies between them.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// Captioned slider whose look comes from its control template (Themes/SliderView.xaml): a
    /// range slider from Minimum to Maximum in Step increments, with Value shown through ValueFormat.
    /// </summary>
    public class SliderView : TemplatedView
    {
        /// <summary>
        /// No default is given, so Caption starts null.
        /// </summary>
        public static readonly BindableProperty CaptionProperty = BindableProperty.Create(nameof(Caption), typeof(string), typeof(SliderView));

        /// <summary>
        /// Minimum and Maximum default to 0 and 1, a unit range, until they are set.
        /// </summary>
        public static readonly BindableProperty MinimumProperty = BindableProperty.Create(nameof(Minimum), typeof(double), typeof(SliderView), 0d);

        public static readonly BindableProperty MaximumProperty = BindableProperty.Create(nameof(Maximum), typeof(double), typeof(SliderView), 1d);

        /// <summary>
        /// Step defaults to 1, which equals the whole default range.
        /// </summary>
        public static readonly BindableProperty StepProperty = BindableProperty.Create(nameof(Step), typeof(double), typeof(SliderView), 1d);

        /// <summary>
        /// Two-way, so moving the slider writes back to the bound source.
        /// </summary>
        public static readonly BindableProperty ValueProperty = BindableProperty.Create(nameof(Value), typeof(double), typeof(SliderView), 0d, BindingMode.TwoWay);

        /// <summary>
        /// The default "{0}" places Value with plain formatting. Under composite formatting, a
        /// pattern such as "{0:0.00}" turns 0.5 into 0.50, written with the current culture's
        /// decimal separator.
        /// </summary>
        public static readonly BindableProperty ValueFormatProperty = BindableProperty.Create(nameof(ValueFormat), typeof(string), typeof(SliderView), "{0}");

        /// <summary>
        /// Color.Default for both colours leaves the accent and track to the style or platform
        /// until set.
        /// </summary>
        public static readonly BindableProperty AccentColorProperty = BindableProperty.Create(nameof(AccentColor), typeof(Color), typeof(SliderView), Color.Default);

        public static readonly BindableProperty TrackColorProperty = BindableProperty.Create(nameof(TrackColor), typeof(Color), typeof(SliderView), Color.Default);

        public string Caption
        {
            get => (string)GetValue(CaptionProperty);
            set => SetValue(CaptionProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public double Step
        {
            get => (double)GetValue(StepProperty);
            set => SetValue(StepProperty, value);
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string ValueFormat
        {
            get => (string)GetValue(ValueFormatProperty);
            set => SetValue(ValueFormatProperty, value);
        }

        public Color AccentColor
        {
            get => (Color)GetValue(AccentColorProperty);
            set => SetValue(AccentColorProperty, value);
        }

        public Color TrackColor
        {
            get => (Color)GetValue(TrackColorProperty);
            set => SetValue(TrackColorProperty, value);
        }
    }
}
