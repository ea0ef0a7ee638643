/*
 * Exposes an Entry's settings as bindable properties on a templated view, so a control template
 * can bind its inner entry to them and add extras such as a suffix, border, icon view and image.
 * When the template is applied, the inner entry is looked up by name and kept in Entry. EntryType
 * drives three things: Selector turns on BehaveAsDropDown, Numeric picks the numeric keyboard
 * through the read-only ActualKeyboard, and Numeric also enables numeric handling once the inner
 * entry exists. The type may be set before or after the template is applied, so both paths call
 * the same enabling step.
 */
using System;
using System.Windows.Input;
using Galsanex.Views.Configuration;
using Xamarin.Forms;

namespace Galsanex.Views.Controls
{
    /// <summary>
    /// A templated entry: the template's inner <see cref="Entry"/> takes its settings from this
    /// view, and <see cref="BehaveAsDropDown"/> (or a selector <see cref="EntryType"/>) swaps in
    /// the drop-down template.
    /// </summary>
    public class EntryView : TemplatedView
    {
        /// <summary>
        /// Two-way, so edits in the inner entry flow back to a bound source. Every change, typed or
        /// set from code, raises TextChanged with the old and new text. For example, going from
        /// "ab" to "abc" gives OldTextValue "ab" and NewTextValue "abc".
        /// </summary>
        public static readonly BindableProperty TextProperty = BindableProperty.Create(nameof(Text), typeof(string), typeof(EntryView), null, BindingMode.TwoWay, propertyChanged: (b, o, n) => ((EntryView)b).TextChanged?.Invoke(b, new TextChangedEventArgs((string)o, (string)n)));

        public static readonly BindableProperty PlaceholderProperty = BindableProperty.Create(nameof(Placeholder), typeof(string), typeof(EntryView), null);

        public static readonly BindableProperty PlaceholderColorProperty = BindableProperty.Create(nameof(PlaceholderColor), typeof(Color), typeof(EntryView), Color.Default);

        public static readonly BindableProperty TextColorProperty = BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(EntryView), Color.Default);

        /// <summary>
        /// Starts at -1 rather than at a real size. The FontSizeConverter on FontSize lets XAML
        /// give named sizes as well as numbers.
        /// </summary>
        public static readonly BindableProperty FontSizeProperty = BindableProperty.Create(nameof(FontSize), typeof(double), typeof(EntryView), -1d);

        public static readonly BindableProperty FontFamilyProperty = BindableProperty.Create(nameof(FontFamily), typeof(string), typeof(EntryView), null);

        public static readonly BindableProperty FontAttributesProperty = BindableProperty.Create(nameof(FontAttributes), typeof(FontAttributes), typeof(EntryView), FontAttributes.None);

        public static readonly BindableProperty CharacterSpacingProperty = BindableProperty.Create(nameof(CharacterSpacing), typeof(double), typeof(EntryView), 0d);

        /// <summary>
        /// Clear button defaults to WhileEditing, so it appears only while the user edits.
        /// </summary>
        public static readonly BindableProperty ClearButtonVisibilityProperty = BindableProperty.Create(nameof(ClearButtonVisibility), typeof(ClearButtonVisibility), typeof(EntryView), ClearButtonVisibility.WhileEditing);

        public static readonly BindableProperty HorizontalTextAlignmentProperty = BindableProperty.Create(nameof(HorizontalTextAlignment), typeof(TextAlignment), typeof(EntryView), TextAlignment.Start);

        public static readonly BindableProperty VerticalTextAlignmentProperty = BindableProperty.Create(nameof(VerticalTextAlignment), typeof(TextAlignment), typeof(EntryView), TextAlignment.Center);

        public static readonly BindableProperty IsPasswordProperty = BindableProperty.Create(nameof(IsPassword), typeof(bool), typeof(EntryView), false);

        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(nameof(IsReadOnly), typeof(bool), typeof(EntryView), false);

        /// <summary>
        /// Spell check and text prediction start on, as on a plain Entry, while IsPassword and
        /// IsReadOnly start off.
        /// </summary>
        public static readonly BindableProperty IsSpellCheckEnabledProperty = BindableProperty.Create(nameof(IsSpellCheckEnabled), typeof(bool), typeof(EntryView), true);

        public static readonly BindableProperty IsTextPredictionEnabledProperty = BindableProperty.Create(nameof(IsTextPredictionEnabled), typeof(bool), typeof(EntryView), true);

        /// <summary>
        /// Setting Keyboard recomputes ActualKeyboard, and a null Keyboard falls back to the
        /// keyboard chosen by EntryType.
        /// </summary>
        public static readonly BindableProperty KeyboardProperty = BindableProperty.Create(nameof(Keyboard), typeof(Keyboard), typeof(EntryView), null, propertyChanged: (b, o, n) => ((EntryView)b).UpdateActualKeyboard());

        /// <summary>
        /// Only UpdateActualKeyboard writes this, through the private key. It stays at
        /// Keyboard.Default until Keyboard or EntryType first changes, which matches the default
        /// Text type.
        /// </summary>
        private static readonly BindablePropertyKey ActualKeyboardPropertyKey = BindableProperty.CreateReadOnly(nameof(ActualKeyboard), typeof(Keyboard), typeof(EntryView), Keyboard.Default);

        public static readonly BindableProperty ActualKeyboardProperty = ActualKeyboardPropertyKey.BindableProperty;

        /// <summary>
        /// int.MaxValue by default, so there is effectively no length limit unless one is set.
        /// </summary>
        public static readonly BindableProperty MaxLengthProperty = BindableProperty.Create(nameof(MaxLength), typeof(int), typeof(EntryView), int.MaxValue);

        public static readonly BindableProperty ReturnTypeProperty = BindableProperty.Create(nameof(ReturnType), typeof(ReturnType), typeof(EntryView), ReturnType.Default);

        public static readonly BindableProperty ReturnCommandProperty = BindableProperty.Create(nameof(ReturnCommand), typeof(ICommand), typeof(EntryView), null);

        public static readonly BindableProperty ReturnCommandParameterProperty = BindableProperty.Create(nameof(ReturnCommandParameter), typeof(object), typeof(EntryView), null);

        public static readonly BindableProperty TextTransformProperty = BindableProperty.Create(nameof(TextTransform), typeof(TextTransform), typeof(EntryView), TextTransform.Default);

        public static readonly BindableProperty SuffixTextProperty = BindableProperty.Create(nameof(SuffixText), typeof(string), typeof(EntryView), null);

        /// <summary>
        /// A change of EntryType runs OnEntryTypeChanged. The default Text never fires it, so a
        /// view left at Text keeps its initial BehaveAsDropDown and ActualKeyboard.
        /// </summary>
        public static readonly BindableProperty EntryTypeProperty = BindableProperty.Create(nameof(EntryType), typeof(EntryType), typeof(EntryView), EntryType.Text, propertyChanged: (b, o, n) => ((EntryView)b).OnEntryTypeChanged((EntryType)n));

        /// <summary>
        /// Written by OnEntryTypeChanged but also settable directly. A later EntryType change
        /// overwrites any value set by hand.
        /// </summary>
        public static readonly BindableProperty BehaveAsDropDownProperty = BindableProperty.Create(nameof(BehaveAsDropDown), typeof(bool), typeof(EntryView), false);

        public static readonly BindableProperty SelectorTappedCommandProperty = BindableProperty.Create(nameof(SelectorTappedCommand), typeof(ICommand), typeof(EntryView), null);

        /// <summary>
        /// Transparent by default, so no border colour shows until one is given.
        /// </summary>
        public static readonly BindableProperty BorderProperty = BindableProperty.Create(nameof(Border), typeof(Color), typeof(EntryView), Color.Transparent);

        public static readonly BindableProperty SelectedViewProperty = BindableProperty.Create(nameof(SelectedView), typeof(View), typeof(EntryView), null);

        /// <summary>
        /// Starts false; IconViewAlignment and the image settings below are only stored here for
        /// the template.
        /// </summary>
        public static readonly BindableProperty IconViewIsVisibleProperty = BindableProperty.Create(nameof(IconViewIsVisible), typeof(bool), typeof(EntryView), false);

        public static readonly BindableProperty IconViewAlignmentProperty = BindableProperty.Create(nameof(IconViewAlignment), typeof(LayoutOptions), typeof(EntryView), LayoutOptions.Center);

        public static readonly BindableProperty ImageSourceProperty = BindableProperty.Create(nameof(ImageSource), typeof(ImageSource), typeof(EntryView), null);

        /// <summary>
        /// Width and height default to -1, the value Xamarin.Forms treats as no size request when
        /// it is given to WidthRequest or HeightRequest.
        /// </summary>
        public static readonly BindableProperty ImageWidthProperty = BindableProperty.Create(nameof(ImageWidth), typeof(double), typeof(EntryView), -1d);

        public static readonly BindableProperty ImageHeightProperty = BindableProperty.Create(nameof(ImageHeight), typeof(double), typeof(EntryView), -1d);

        public static readonly BindableProperty ImageAlignmentProperty = BindableProperty.Create(nameof(ImageAlignment), typeof(LayoutOptions), typeof(EntryView), LayoutOptions.Center);

        /// <summary>
        /// Raised from the Text property's change callback, not from the inner entry. It therefore
        /// fires for text set in code too, and only when the value actually changes.
        /// </summary>
        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text { get => (string)GetValue(TextProperty); set => SetValue(TextProperty, value); }

        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

        public Color PlaceholderColor { get => (Color)GetValue(PlaceholderColorProperty); set => SetValue(PlaceholderColorProperty, value); }

        public Color TextColor { get => (Color)GetValue(TextColorProperty); set => SetValue(TextColorProperty, value); }

        [TypeConverter(typeof(FontSizeConverter))]
        public double FontSize { get => (double)GetValue(FontSizeProperty); set => SetValue(FontSizeProperty, value); }

        public string FontFamily { get => (string)GetValue(FontFamilyProperty); set => SetValue(FontFamilyProperty, value); }

        public FontAttributes FontAttributes { get => (FontAttributes)GetValue(FontAttributesProperty); set => SetValue(FontAttributesProperty, value); }

        public double CharacterSpacing { get => (double)GetValue(CharacterSpacingProperty); set => SetValue(CharacterSpacingProperty, value); }

        public ClearButtonVisibility ClearButtonVisibility { get => (ClearButtonVisibility)GetValue(ClearButtonVisibilityProperty); set => SetValue(ClearButtonVisibilityProperty, value); }

        public TextAlignment HorizontalTextAlignment { get => (TextAlignment)GetValue(HorizontalTextAlignmentProperty); set => SetValue(HorizontalTextAlignmentProperty, value); }

        public TextAlignment VerticalTextAlignment { get => (TextAlignment)GetValue(VerticalTextAlignmentProperty); set => SetValue(VerticalTextAlignmentProperty, value); }

        public bool IsPassword { get => (bool)GetValue(IsPasswordProperty); set => SetValue(IsPasswordProperty, value); }

        public bool IsReadOnly { get => (bool)GetValue(IsReadOnlyProperty); set => SetValue(IsReadOnlyProperty, value); }

        public bool IsSpellCheckEnabled { get => (bool)GetValue(IsSpellCheckEnabledProperty); set => SetValue(IsSpellCheckEnabledProperty, value); }

        public bool IsTextPredictionEnabled { get => (bool)GetValue(IsTextPredictionEnabledProperty); set => SetValue(IsTextPredictionEnabledProperty, value); }

        public Keyboard Keyboard { get => (Keyboard)GetValue(KeyboardProperty); set => SetValue(KeyboardProperty, value); }

        /// <summary>The keyboard the inner entry uses: <see cref="Keyboard"/> when set, else the numeric one for numeric entries.</summary>
        public Keyboard ActualKeyboard => (Keyboard)GetValue(ActualKeyboardProperty);

        public int MaxLength { get => (int)GetValue(MaxLengthProperty); set => SetValue(MaxLengthProperty, value); }

        public ReturnType ReturnType { get => (ReturnType)GetValue(ReturnTypeProperty); set => SetValue(ReturnTypeProperty, value); }

        public ICommand ReturnCommand { get => (ICommand)GetValue(ReturnCommandProperty); set => SetValue(ReturnCommandProperty, value); }

        public object ReturnCommandParameter { get => GetValue(ReturnCommandParameterProperty); set => SetValue(ReturnCommandParameterProperty, value); }

        public TextTransform TextTransform { get => (TextTransform)GetValue(TextTransformProperty); set => SetValue(TextTransformProperty, value); }

        public string SuffixText { get => (string)GetValue(SuffixTextProperty); set => SetValue(SuffixTextProperty, value); }

        public EntryType EntryType { get => (EntryType)GetValue(EntryTypeProperty); set => SetValue(EntryTypeProperty, value); }

        public bool BehaveAsDropDown { get => (bool)GetValue(BehaveAsDropDownProperty); set => SetValue(BehaveAsDropDownProperty, value); }

        public ICommand SelectorTappedCommand { get => (ICommand)GetValue(SelectorTappedCommandProperty); set => SetValue(SelectorTappedCommandProperty, value); }

        public Color Border { get => (Color)GetValue(BorderProperty); set => SetValue(BorderProperty, value); }

        public View SelectedView { get => (View)GetValue(SelectedViewProperty); set => SetValue(SelectedViewProperty, value); }

        public bool IconViewIsVisible { get => (bool)GetValue(IconViewIsVisibleProperty); set => SetValue(IconViewIsVisibleProperty, value); }

        public LayoutOptions IconViewAlignment { get => (LayoutOptions)GetValue(IconViewAlignmentProperty); set => SetValue(IconViewAlignmentProperty, value); }

        public ImageSource ImageSource { get => (ImageSource)GetValue(ImageSourceProperty); set => SetValue(ImageSourceProperty, value); }

        public double ImageWidth { get => (double)GetValue(ImageWidthProperty); set => SetValue(ImageWidthProperty, value); }

        public double ImageHeight { get => (double)GetValue(ImageHeightProperty); set => SetValue(ImageHeightProperty, value); }

        public LayoutOptions ImageAlignment { get => (LayoutOptions)GetValue(ImageAlignmentProperty); set => SetValue(ImageAlignmentProperty, value); }

        /// <summary>The entry inside the current template (null until a template with one is applied).</summary>
        public Entry Entry { get; private set; }

        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Looks up the inner entry under either of two part names. A template with neither
            // name, or with a non-Entry under that name, leaves Entry null and numeric handling
            // off.
            Entry = (GetTemplateChild("EntryElement") ?? GetTemplateChild("PART_Entry")) as Entry;
            // Called here as well as on an EntryType change because the type may be set before the
            // template exists. At that point Entry is still null and the first call does nothing.
            EnableNumericEntry();
        }

        private void OnEntryTypeChanged(EntryType entryType)
        {
            // Only Selector sets the drop-down flag, and switching from Selector to any other type
            // clears it.
            BehaveAsDropDown = entryType == EntryType.Selector;
            // Recomputed because the numeric fallback depends on EntryType, not only on Keyboard.
            UpdateActualKeyboard();
            EnableNumericEntry();
        }

        /// <summary>A numeric entry's text is validated and synced with its <see cref="NumericEntry"/> value once that is enabled on it, which needs the template's entry.</summary>
        private void EnableNumericEntry()
        {
            // Both conditions must hold: the template's entry has been found and the type is
            // Numeric. Otherwise the call does nothing.
            if (Entry != null && EntryType == EntryType.Numeric)
                NumericEntry.SetIsEnabled(this, true);
        }

        /// <summary>
        /// An explicit Keyboard always wins. A null Keyboard with Numeric gives Keyboard.Numeric.
        /// Keyboard.Email with Numeric still gives Email. A null Keyboard with Text or Selector
        /// gives Keyboard.Default.
        /// </summary>
        private void UpdateActualKeyboard() =>
            SetValue(ActualKeyboardPropertyKey, Keyboard ?? (EntryType == EntryType.Numeric ? Keyboard.Numeric : Keyboard.Default));
    }
}
