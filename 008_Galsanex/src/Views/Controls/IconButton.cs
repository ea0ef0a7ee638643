/*
 * Adds an icon to the label button and derives a read-only display-mode string the template can
 * switch on. The mode is recomputed whenever Icon, LabelText or LabelFormattedText changes. Icon
 * triggers it through its own change callback, and the two label properties through the
 * OnPropertyChanged override, because they are declared in the base class.
 */
using Galsanex.Model;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>Where the icon of an <see cref="IconButton"/> sits relative to its label.</summary>
    public enum IconPosition
    {
        Left,
        Top,
        Right,
        Bottom
    }

    /// <summary>
    /// A <see cref="LabelButton"/> with an icon. <see cref="DisplayMode"/> tells the template
    /// which parts to show: "IconOnly" without label text, "LabelOnly" without an icon, else
    /// "IconAndLabel".
    /// </summary>
    public class IconButton : LabelButton
    {
        public static readonly BindableProperty IconProperty = BindableProperty.Create(nameof(Icon), typeof(AppIcon), typeof(IconButton), AppIcon.None, propertyChanged: (b, o, n) => ((IconButton)b).UpdateDisplayMode());

        public static readonly BindableProperty IconColorProperty = BindableProperty.Create(nameof(IconColor), typeof(Color), typeof(IconButton), Color.Default);

        public static readonly BindableProperty IconSizeProperty = BindableProperty.Create(nameof(IconSize), typeof(double), typeof(IconButton), 24d);

        public static readonly BindableProperty IconPositionProperty = BindableProperty.Create(nameof(IconPosition), typeof(IconPosition), typeof(IconButton), IconPosition.Left);

        /// <summary>
        /// Starts as IconOnly, the value for a button with neither icon nor label, until the first
        /// update. Only UpdateDisplayMode writes it, through the private key.
        /// </summary>
        private static readonly BindablePropertyKey DisplayModePropertyKey = BindableProperty.CreateReadOnly(nameof(DisplayMode), typeof(string), typeof(IconButton), "IconOnly");

        public static readonly BindableProperty DisplayModeProperty = DisplayModePropertyKey.BindableProperty;

        public AppIcon Icon
        {
            get => (AppIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public Color IconColor
        {
            get => (Color)GetValue(IconColorProperty);
            set => SetValue(IconColorProperty, value);
        }

        public double IconSize
        {
            get => (double)GetValue(IconSizeProperty);
            set => SetValue(IconSizeProperty, value);
        }

        public IconPosition IconPosition
        {
            get => (IconPosition)GetValue(IconPositionProperty);
            set => SetValue(IconPositionProperty, value);
        }

        public string DisplayMode => (string)GetValue(DisplayModeProperty);

        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            // The label properties belong to LabelButton, so their changes are caught here by name
            // rather than by a property callback.
            if (propertyName == LabelTextProperty.PropertyName || propertyName == LabelFormattedTextProperty.PropertyName)
            {
                UpdateDisplayMode();
            }
        }

        private void UpdateDisplayMode()
        {
            // Formatted text counts only when it has at least one span; a null FormattedString
            // makes the comparison false. For example, LabelText "" with no formatted text and
            // Icon None gives hasLabel false and hasIcon false.
            var hasLabel = !string.IsNullOrEmpty(LabelText) || LabelFormattedText?.Spans.Count > 0;
            var hasIcon = Icon != AppIcon.None;

            // Label and icon give IconAndLabel, a label alone gives LabelOnly, and anything else
            // gives IconOnly. That includes a button with neither, so the neither case from the
            // example above ends as IconOnly.
            SetValue(DisplayModePropertyKey, hasLabel && hasIcon ? "IconAndLabel" : hasLabel ? "LabelOnly" : "IconOnly");
        }
    }
}
