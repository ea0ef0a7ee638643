/*
 * Registers converters, an Entry style whose properties mirror the templated parent, and an
 * implicit EntryView style that picks a template by drop-down mode.
 */
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;

namespace __XamlGeneratedCode__ {
    public partial class __Typee1389fc74d4449179260dffbae52ac2b : Xamarin.Forms.ResourceDictionary {
        /// <summary>
        /// Triggers on BehaveAsDropDown swap between the two templates, and a disabled EntryView is
        /// drawn at 0.4 opacity.
        /// </summary>
        private void InitializeComponent() {
            Add("AllTrueConverter", new VariableMultiValueConverter { ConditionType = MultiBindingCondition.All });
            Add("InvertedBoolConverter", new InvertedBoolConverter());
            Add("IsNotNullOrEmptyConverter", new IsNotNullOrEmptyConverter());
            Add("IsNullOrEmptyConverter", new IsNullOrEmptyConverter());

            var entryStyle = new Style(typeof(Entry));
            void AddTemplateBinding(BindableProperty property, string path) {
                entryStyle.Setters.Add(new Setter { Property = property, Value = new TemplateBinding(path) });
            }
            AddTemplateBinding(Entry.CharacterSpacingProperty, "CharacterSpacing");
            AddTemplateBinding(Entry.ClearButtonVisibilityProperty, "ClearButtonVisibility");
            AddTemplateBinding(Entry.CursorPositionProperty, "CursorPosition");
            AddTemplateBinding(Entry.FontAttributesProperty, "FontAttributes");
            AddTemplateBinding(Entry.FontFamilyProperty, "FontFamily");
            AddTemplateBinding(Entry.FontSizeProperty, "FontSize");
            entryStyle.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.FillAndExpand });
            AddTemplateBinding(Entry.HorizontalTextAlignmentProperty, "HorizontalTextAlignment");
            AddTemplateBinding(Entry.IsPasswordProperty, "IsPassword");
            AddTemplateBinding(InputView.IsReadOnlyProperty, "IsReadOnly");
            AddTemplateBinding(InputView.IsSpellCheckEnabledProperty, "IsSpellCheckEnabled");
            AddTemplateBinding(Entry.IsTextPredictionEnabledProperty, "IsTextPredictionEnabled");
            AddTemplateBinding(InputView.KeyboardProperty, "ActualKeyboard");
            AddTemplateBinding(InputView.MaxLengthProperty, "MaxLength");
            AddTemplateBinding(Entry.PlaceholderProperty, "Placeholder");
            AddTemplateBinding(Entry.PlaceholderColorProperty, "PlaceholderColor");
            AddTemplateBinding(Entry.ReturnCommandProperty, "ReturnCommand");
            AddTemplateBinding(Entry.ReturnCommandParameterProperty, "ReturnCommandParameter");
            AddTemplateBinding(Entry.ReturnTypeProperty, "ReturnType");
            AddTemplateBinding(Entry.SelectionLengthProperty, "SelectionLength");
            AddTemplateBinding(Entry.TextProperty, "Text");
            AddTemplateBinding(Entry.TextColorProperty, "TextColor");
            AddTemplateBinding(InputView.TextTransformProperty, "TextTransform");
            AddTemplateBinding(Entry.VerticalTextAlignmentProperty, "VerticalTextAlignment");
            Add("EntryStyle", entryStyle);

            var entryTemplateFactory = new EntryTemplateFactory();
            entryTemplateFactory.root = this;
            var entryTemplate = new ControlTemplate(entryTemplateFactory.LoadDataTemplate);
            entryTemplateFactory.parentValues = new object[] { entryTemplate, this };
            Add("EntryTemplate", entryTemplate);

            var dropDownTemplateFactory = new DropDownTemplateFactory();
            dropDownTemplateFactory.root = this;
            var dropDownTemplate = new ControlTemplate(dropDownTemplateFactory.LoadDataTemplate);
            dropDownTemplateFactory.parentValues = new object[] { dropDownTemplate, this };
            Add("DropDownTemplate", dropDownTemplate);

            var entryViewStyle = new Style(typeof(EntryView));

            var entryTrigger = new Trigger(typeof(EntryView)) { Property = EntryView.BehaveAsDropDownProperty, Value = false };
            entryTrigger.Setters.Add(new Setter { Property = TemplatedView.ControlTemplateProperty, Value = entryTemplate });
            entryViewStyle.Triggers.Add(entryTrigger);

            var dropDownTrigger = new Trigger(typeof(EntryView)) { Property = EntryView.BehaveAsDropDownProperty, Value = true };
            dropDownTrigger.Setters.Add(new Setter { Property = TemplatedView.ControlTemplateProperty, Value = dropDownTemplate });
            entryViewStyle.Triggers.Add(dropDownTrigger);

            var disabledTrigger = new Trigger(typeof(EntryView)) { Property = VisualElement.IsEnabledProperty, Value = false };
            disabledTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 0.4 });
            entryViewStyle.Triggers.Add(disabledTrigger);

            var enabledTrigger = new Trigger(typeof(EntryView)) { Property = VisualElement.IsEnabledProperty, Value = true };
            enabledTrigger.Setters.Add(new Setter { Property = VisualElement.OpacityProperty, Value = 1d });
            entryViewStyle.Triggers.Add(enabledTrigger);

            Add(entryViewStyle);
        }
    }
}
