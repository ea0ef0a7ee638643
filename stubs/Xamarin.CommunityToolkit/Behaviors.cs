// Stand-in for Xamarin.CommunityToolkit: validation behaviors; a behavior checks the text of the entry it
// is attached to on each change and sets IsValid (and the valid/invalid style).
using System.Globalization;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Behaviors
{
    public abstract class ValidationBehavior : Behavior<VisualElement>
    {
        public static readonly BindableProperty IsValidProperty =
            BindableProperty.Create(nameof(IsValid), typeof(bool), typeof(ValidationBehavior), true, BindingMode.OneWayToSource);

        public static readonly BindableProperty ValidStyleProperty =
            BindableProperty.Create(nameof(ValidStyle), typeof(Style), typeof(ValidationBehavior));

        public static readonly BindableProperty InvalidStyleProperty =
            BindableProperty.Create(nameof(InvalidStyle), typeof(Style), typeof(ValidationBehavior));

        private VisualElement _view;

        public bool IsValid
        {
            get => (bool)GetValue(IsValidProperty);
            set => SetValue(IsValidProperty, value);
        }

        public Style ValidStyle
        {
            get => (Style)GetValue(ValidStyleProperty);
            set => SetValue(ValidStyleProperty, value);
        }

        public Style InvalidStyle
        {
            get => (Style)GetValue(InvalidStyleProperty);
            set => SetValue(InvalidStyleProperty, value);
        }

        /// <summary>Checks the current text now.</summary>
        public void ForceValidate() => Validate();

        /// <summary>
        /// Here each check runs at once on the string text. The library's validation behaviors
        /// instead validate the bound value asynchronously, through a ValidateAsync override.
        /// </summary>
        protected abstract bool Validate(string text);

        protected override void OnAttachedTo(VisualElement bindable)
        {
            base.OnAttachedTo(bindable);
            _view = bindable;
            bindable.PropertyChanged += WhenViewPropertyChanges;
            Validate();
        }

        protected override void OnDetachingFrom(VisualElement bindable)
        {
            bindable.PropertyChanged -= WhenViewPropertyChanges;
            _view = null;
            base.OnDetachingFrom(bindable);
        }

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName != nameof(IsValid) && _view != null)
            {
                Validate();
            }
        }

        private void WhenViewPropertyChanges(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == InputView.TextProperty.PropertyName)
            {
                Validate();
            }
        }

        private void Validate()
        {
            if (_view == null)
            {
                return;
            }

            // Only the Text of an InputView is read here, so any other attached element is checked
            // against null and fails numeric validation. The library reads the property named by
            // ValuePropertyName, which is Text by default.
            IsValid = Validate((_view as InputView)?.Text);
            var style = IsValid ? ValidStyle : InvalidStyle;
            if (style != null)
            {
                _view.Style = style;
            }
        }
    }

    /// <summary>Valid when the text is a number within [MinimumValue, MaximumValue] with an allowed count of decimals.</summary>
    public class NumericValidationBehavior : ValidationBehavior
    {
        public static readonly BindableProperty MinimumValueProperty =
            BindableProperty.Create(nameof(MinimumValue), typeof(double), typeof(NumericValidationBehavior), double.NegativeInfinity);

        public static readonly BindableProperty MaximumValueProperty =
            BindableProperty.Create(nameof(MaximumValue), typeof(double), typeof(NumericValidationBehavior), double.PositiveInfinity);

        public static readonly BindableProperty MinimumDecimalPlacesProperty =
            BindableProperty.Create(nameof(MinimumDecimalPlaces), typeof(int), typeof(NumericValidationBehavior), 0);

        public static readonly BindableProperty MaximumDecimalPlacesProperty =
            BindableProperty.Create(nameof(MaximumDecimalPlaces), typeof(int), typeof(NumericValidationBehavior), int.MaxValue);

        public double MinimumValue
        {
            get => (double)GetValue(MinimumValueProperty);
            set => SetValue(MinimumValueProperty, value);
        }

        public double MaximumValue
        {
            get => (double)GetValue(MaximumValueProperty);
            set => SetValue(MaximumValueProperty, value);
        }

        public int MinimumDecimalPlaces
        {
            get => (int)GetValue(MinimumDecimalPlacesProperty);
            set => SetValue(MinimumDecimalPlacesProperty, value);
        }

        public int MaximumDecimalPlaces
        {
            get => (int)GetValue(MaximumDecimalPlacesProperty);
            set => SetValue(MaximumDecimalPlacesProperty, value);
        }

        protected override bool Validate(string text)
        {
            var culture = CultureInfo.CurrentCulture;
            if (!double.TryParse(text, NumberStyles.Number, culture, out var value))
            {
                return false;
            }

            var separator = culture.NumberFormat.NumberDecimalSeparator;
            var separatorIndex = text.IndexOf(separator, StringComparison.Ordinal);
            var decimalPlaces = separatorIndex < 0 ? 0 : text.Length - separatorIndex - separator.Length;

            return value >= MinimumValue
                && value <= MaximumValue
                && decimalPlaces >= MinimumDecimalPlaces
                && decimalPlaces <= MaximumDecimalPlaces;
        }
    }
}
