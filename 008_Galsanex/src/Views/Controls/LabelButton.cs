/*
 * Adds bindable label settings to the touch button, mirroring the usual text properties of a
 * label, for a control template to bind its label to. It holds no logic: each property only stores
 * its value. Subclasses such as the icon button watch LabelText and LabelFormattedText to work out
 * what to show.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A <see cref="TouchButton"/> whose template shows a label; the Label* properties style that
    /// label.
    /// </summary>
    public class LabelButton : TouchButton
    {
        /// <summary>
        /// LabelText and LabelFormattedText are stored separately. Nothing in this class keeps them
        /// in step or prefers one over the other.
        /// </summary>
        public static readonly BindableProperty LabelTextProperty = BindableProperty.Create(nameof(LabelText), typeof(string), typeof(LabelButton), null);

        public static readonly BindableProperty LabelFormattedTextProperty = BindableProperty.Create(nameof(LabelFormattedText), typeof(FormattedString), typeof(LabelButton), null);

        /// <summary>
        /// Color.Default leaves the text colour to the style or platform unless a colour is set.
        /// </summary>
        public static readonly BindableProperty LabelTextColorProperty = BindableProperty.Create(nameof(LabelTextColor), typeof(Color), typeof(LabelButton), Color.Default);

        /// <summary>
        /// Defaults to -1 like EntryView.FontSize rather than to a concrete size.
        /// </summary>
        public static readonly BindableProperty LabelFontSizeProperty = BindableProperty.Create(nameof(LabelFontSize), typeof(double), typeof(LabelButton), -1d);

        public static readonly BindableProperty LabelFontFamilyProperty = BindableProperty.Create(nameof(LabelFontFamily), typeof(string), typeof(LabelButton), null);

        public static readonly BindableProperty LabelFontAttributesProperty = BindableProperty.Create(nameof(LabelFontAttributes), typeof(FontAttributes), typeof(LabelButton), FontAttributes.None);

        /// <summary>
        /// TextTransform.Default applies no upper or lower casing of its own.
        /// </summary>
        public static readonly BindableProperty LabelTextTransformProperty = BindableProperty.Create(nameof(LabelTextTransform), typeof(TextTransform), typeof(LabelButton), TextTransform.Default);

        /// <summary>
        /// WordWrap by default, so a long label breaks between words onto more lines instead of
        /// being cut.
        /// </summary>
        public static readonly BindableProperty LabelLineBreakModeProperty = BindableProperty.Create(nameof(LabelLineBreakMode), typeof(LineBreakMode), typeof(LabelButton), LineBreakMode.WordWrap);

        /// <summary>
        /// Start alignment by default, which places text at the leading edge.
        /// </summary>
        public static readonly BindableProperty LabelHorizontalTextAlignmentProperty = BindableProperty.Create(nameof(LabelHorizontalTextAlignment), typeof(TextAlignment), typeof(LabelButton), TextAlignment.Start);

        public string LabelText
        {
            get => (string)GetValue(LabelTextProperty);
            set => SetValue(LabelTextProperty, value);
        }

        public FormattedString LabelFormattedText
        {
            get => (FormattedString)GetValue(LabelFormattedTextProperty);
            set => SetValue(LabelFormattedTextProperty, value);
        }

        public Color LabelTextColor
        {
            get => (Color)GetValue(LabelTextColorProperty);
            set => SetValue(LabelTextColorProperty, value);
        }

        /// <summary>
        /// The converter lets XAML set this double from a named size such as Small or Large, as
        /// well as from a number.
        /// </summary>
        [TypeConverter(typeof(FontSizeConverter))]
        public double LabelFontSize
        {
            get => (double)GetValue(LabelFontSizeProperty);
            set => SetValue(LabelFontSizeProperty, value);
        }

        public string LabelFontFamily
        {
            get => (string)GetValue(LabelFontFamilyProperty);
            set => SetValue(LabelFontFamilyProperty, value);
        }

        public FontAttributes LabelFontAttributes
        {
            get => (FontAttributes)GetValue(LabelFontAttributesProperty);
            set => SetValue(LabelFontAttributesProperty, value);
        }

        public TextTransform LabelTextTransform
        {
            get => (TextTransform)GetValue(LabelTextTransformProperty);
            set => SetValue(LabelTextTransformProperty, value);
        }

        public LineBreakMode LabelLineBreakMode
        {
            get => (LineBreakMode)GetValue(LabelLineBreakModeProperty);
            set => SetValue(LabelLineBreakModeProperty, value);
        }

        public TextAlignment LabelHorizontalTextAlignment
        {
            get => (TextAlignment)GetValue(LabelHorizontalTextAlignmentProperty);
            set => SetValue(LabelHorizontalTextAlignmentProperty, value);
        }
    }
}
