/*
 * The constructor first registers the converters and the template selector under resource keys,
 * then builds the parameter list. Its row template places a DataTemplateView, bound to the whole
 * parameter so that the selector picks the input for each item, next to a horizontal strip of the
 * parameter's ButtonParts. Templates are factories, so every row builds its own controls. Most
 * inputs bind IsEnabled to IsEditable, which leaves a non-editable parameter visible but inert.
 */
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Xamarin.Forms;

namespace Galsanex.Views.Configuration
{
    /// <summary>
    /// The view's layout: one row per parameter of the bound configuration (its Parameters), each
    /// showing the parameter's input through ReceiverConfigurationDataTemplateSelector (numeric and
    /// decimal entries from the other pieces; a pick list, a check box, a text entry, a button, a
    /// display text or a terminal written here; the parameter's name otherwise) followed by its buttons.
    /// </summary>
    public partial class ParametersConfigurationView : ContentView
    {
        /// <summary>
        /// The converters go into Resources before any template runs. The selector is both
        /// registered and captured directly by the row template below.
        /// </summary>
        public ParametersConfigurationView()
        {
            Resources.Add("IntToDoubleConverter", new IntToDoubleConverter());
            Resources.Add("ConfigurationParameterDescriptionConverter", new ConfigurationParameterDescriptionConverter());
            Resources.Add("ConfigurationParameterDisplayNameConverter", new ConfigurationParameterDisplayNameConverter());

            // Each template is a factory invoked once for every parameter routed to it, so no
            // control is shared between rows.
            var selector = new ReceiverConfigurationDataTemplateSelector
            {
                NumericTemplate = new DataTemplate(LoadDataTemplate),
                DecimalTemplate = new DataTemplate(LoadDecimalParameterTemplate),
                PickListTemplate = new DataTemplate(() => LoadPickList("AvailableItems", "SelectedItem", "DisplayName")),
                ComboBoxTemplate = new DataTemplate(() => LoadPickList("SelectableItems", "Value", null)),
                StringTemplate = new DataTemplate(() =>
                {
                    var entry = new EntryView();
                    // TwoWay so text typed into the entry is written back to the parameter's
                    // Value.
                    entry.SetBinding(EntryView.TextProperty, new Binding("Value", BindingMode.TwoWay));
                    entry.SetBinding(EntryView.PlaceholderProperty, "DisplayName");
                    entry.SetBinding(VisualElement.IsEnabledProperty, "IsEditable");
                    return entry;
                }),
                CheckboxTemplate = new DataTemplate(() =>
                {
                    var label = new Label { VerticalOptions = LayoutOptions.Center };
                    label.SetBinding(Label.TextProperty, "InlineDisplayName");
                    var checkBox = new CheckBoxView { Content = label };
                    checkBox.SetBinding(CheckBoxView.IsCheckedProperty, "IsChecked");
                    checkBox.SetBinding(VisualElement.IsEnabledProperty, "IsEditable");
                    return checkBox;
                }),
                ButtonTemplate = new DataTemplate(() =>
                {
                    // Start keeps the button at its natural width instead of stretching it across
                    // the row.
                    var button = new LabelButton { HorizontalOptions = LayoutOptions.Start };
                    button.SetBinding(LabelButton.LabelTextProperty, "ButtonTitle");
                    button.SetBinding(TouchButton.CommandProperty, "ButtonClickCommand");
                    button.SetBinding(VisualElement.IsEnabledProperty, "IsEditable");
                    return button;
                }),
                DisplayTextTemplate = new DataTemplate(() =>
                {
                    var name = new Label { FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)) };
                    name.SetBinding(Label.TextProperty, "DisplayName");
                    var text = new Label();
                    text.SetBinding(Label.TextProperty, "DisplayText");
                    return new StackLayout { Spacing = 0, Children = { name, text } };
                }),
                TerminalDisplayTemplate = new DataTemplate(() =>
                {
                    var name = new Label();
                    name.SetBinding(Label.TextProperty, "DisplayName");
                    // One line per item as it arrives, in the console look of the other version's CreateConsoleTextTemplate.
                    var lines = new StackLayout { Spacing = 0 };
                    // Each item of ItemsSource becomes one micro-size Label that shows its Data.
                    lines.SetBinding(BindableLayout.ItemsSourceProperty, "ItemsSource");
                    BindableLayout.SetItemTemplate(lines, new DataTemplate(() =>
                    {
                        var line = new Label { FontSize = Device.GetNamedSize(NamedSize.Micro, typeof(Label)) };
                        line.SetBinding(Label.TextProperty, "Data");
                        return line;
                    }));
                    return new StackLayout { Children = { name, lines } };
                }),
                DefaultTemplate = new DataTemplate(() =>
                {
                    // Shows only the parameter's name, with no input control.
                    var name = new Label { VerticalOptions = LayoutOptions.Center };
                    name.SetBinding(Label.TextProperty, "DisplayName");
                    return name;
                })
            };
            Resources.Add("ReceiverConfigurationDataTemplateSelector", selector);

            var parameters = new StackLayout();
            // Parameters comes from the inherited binding context; until it yields a list, the
            // layout has no rows.
            parameters.SetBinding(BindableLayout.ItemsSourceProperty, "Parameters");
            BindableLayout.SetItemTemplate(parameters, new DataTemplate(() =>
            {
                var row = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.FillAndExpand };
                // A hidden parameter collapses its whole row, buttons included.
                row.SetBinding(VisualElement.IsVisibleProperty, "IsVisible");

                var input = new DataTemplateView { ContentTemplate = selector, HorizontalOptions = LayoutOptions.FillAndExpand, VerticalOptions = LayoutOptions.Start };
                // Binding to "." hands the whole parameter to the selector, which chooses the
                // input template from it.
                input.SetBinding(DataTemplateView.ContentSourceProperty, ".");
                row.Children.Add(input);

                var buttons = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.End };
                buttons.SetBinding(BindableLayout.ItemsSourceProperty, "ButtonParts");
                // Each row gets its own button-part template from CreateButtonPartTemplate.
                BindableLayout.SetItemTemplate(buttons, CreateButtonPartTemplate());
                row.Children.Add(buttons);
                return row;
            }));
            Content = parameters;
        }

        /// <summary>A pick list headed by the parameter's name, its choices from <paramref name="items"/>, the pick two-way on <paramref name="selection"/>.</summary>
        private static PickListSelector LoadPickList(string items, string selection, string displayMember)
        {
            // A null displayMember (the combo box) leaves DisplayMemberName null and makes each
            // row label bind to the item itself through ".".
            var pickList = new PickListSelector { DisplayMemberName = displayMember };
            // The theme's look shows its rows and the choice only through ItemTemplate (the selected one falls back to it).
            pickList.ItemTemplate = new DataTemplate(() => pickList.CreateMenuItemPickListTextControl(label => label.SetBinding(Label.TextProperty, displayMember ?? ".")));
            pickList.SetBinding(PickListSelector.HeaderProperty, "DisplayName");
            pickList.SetBinding(PickListSelector.ItemsSourceProperty, items);
            // TwoWay so a pick is written back into the parameter property that the caller named
            // in selection.
            pickList.SetBinding(PickListSelector.SelectedItemProperty, new Binding(selection, BindingMode.TwoWay));
            pickList.SetBinding(VisualElement.IsEnabledProperty, "IsEditable");
            return pickList;
        }
    }
}
