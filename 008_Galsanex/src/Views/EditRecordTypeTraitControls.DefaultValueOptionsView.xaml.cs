/*
 * Builds the default-value section of the record-type trait editor in code. It stacks four parts
 * vertically: a strategy picker, a default-value entry, a sequence-number checkbox row and a
 * sequence-number entry. Every control binds to paths on the inherited BindingContext, so the
 * layout keeps no state of its own. The bound SelectedStrategy.Strategy and UseSequenceNumber
 * values decide which of the lower three parts are visible. Converters are fetched by key through
 * LookupResource, which looks in this view's resources before the application's.
 */
using Galsanex.Properties;
using Galsanex.Storage.Model.MetaData;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views {
    public partial class EditRecordTypeTraitControls : ContentView {
        private View CreateDefaultValueOptionsView() {
            var defaultValueStackLayout = new StackLayout();

            // The picker lists SelectableStrategies and writes the chosen item to
            // SelectedStrategy. Each item shows its Name both in the list and as the selected
            // value.
            var strategySelector = new Galsanex.Views.Controls.PickListSelector {
                Header = StringResources.DefaultValue,
                ItemTemplate = new DataTemplate(() => {
                    var nameLabel = new Galsanex.Views.Controls.SelectorItemView();
                    // This fixed text stays only until the Name binding on the next line supplies
                    // a value from the item.
                    nameLabel.TextDescription = "Strategy Name";
                    nameLabel.SetBinding(Galsanex.Views.Controls.SelectorItemView.TextDescriptionProperty, new Binding("Name"));
                    return nameLabel;
                }),
                SelectedItemTemplate = new DataTemplate(() => {
                    var nameLabel = new Label();
                    nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
                    return nameLabel;
                })
            };
            strategySelector.SetBinding(Galsanex.Views.Controls.PickListSelector.ItemsSourceProperty, new Binding("SelectableStrategies"));
            strategySelector.SetBinding(Galsanex.Views.Controls.PickListSelector.SelectedItemProperty, new Binding("SelectedStrategy"));
            defaultValueStackLayout.Children.Add(strategySelector);

            var defaultValueEntry = new Galsanex.Views.Controls.EntryView {
                FontSize = 16
            };
            defaultValueEntry.SetValue(ContextualHelp.HelpTextProperty, "The initial value used on a new record");
            // The entry is visible when NullableEnumToBoolConverter, given
            // DefaultValueStrategy.DefaultValue as its parameter, returns true for the selected
            // strategy. The checkbox row and the sequence entry repeat this same binding, so all
            // three show or hide together.
            defaultValueEntry.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("SelectedStrategy.Strategy",
                    converter: (IValueConverter)LookupResource("NullableEnumToBoolConverter"),
                    converterParameter: DefaultValueStrategy.DefaultValue));
            // Header here is read from the binding context, not from the picker's Header.
            defaultValueEntry.SetBinding(Galsanex.Views.Controls.EntryView.PlaceholderProperty, new Binding("Header"));
            defaultValueEntry.SetBinding(Galsanex.Views.Controls.EntryView.TextProperty, new Binding("DefaultValue"));
            defaultValueStackLayout.Children.Add(defaultValueEntry);

            var sequenceNumberCheckBox = new Xamarin.Forms.CheckBox();
            sequenceNumberCheckBox.SetBinding(Xamarin.Forms.CheckBox.IsCheckedProperty, new Binding("UseSequenceNumber"));
            var sequenceNumberOptionLayout = new StackLayout() {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    sequenceNumberCheckBox,
                    new Xamarin.Forms.Label
                    {
                        Text = $"Append Sequence Number",
                        VerticalOptions = LayoutOptions.Center
                    }
                }

            };
            // The binding hides the checkbox and its label as one unit.
            sequenceNumberOptionLayout.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("SelectedStrategy.Strategy",
                    converter: (IValueConverter)LookupResource("NullableEnumToBoolConverter"),
                    converterParameter: DefaultValueStrategy.DefaultValue));
            defaultValueStackLayout.Children.Add(sequenceNumberOptionLayout);

            var sequenceNumberEntry = new Galsanex.Views.Controls.EntryView {
                FontSize = 16,
                Keyboard = Keyboard.Numeric,
                Placeholder = "Sequence Number"
            };
            sequenceNumberEntry.SetValue(ContextualHelp.HelpTextProperty, "The current value of the sequence number");
            sequenceNumberEntry.SetBinding(Galsanex.Views.Controls.EntryView.TextProperty, new Binding("SequenceNumber"));
            // AllTrueConverter combines two conditions: the UseSequenceNumber flag and the
            // strategy test. Unchecking the box therefore hides this entry even while the
            // default-value strategy is selected.
            sequenceNumberEntry.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding() {
                Converter = (IMultiValueConverter)LookupResource("AllTrueConverter"),
                Bindings = {
                    new Binding("UseSequenceNumber"),
                    new Binding("SelectedStrategy.Strategy",
                        converter: (IValueConverter)LookupResource("NullableEnumToBoolConverter"),
                        converterParameter: DefaultValueStrategy.DefaultValue)
                }
            });
            defaultValueStackLayout.Children.Add(sequenceNumberEntry);

            return defaultValueStackLayout;
        }

        /// <summary>
        /// Looks for the key in this view's own dictionary first and then falls back to
        /// Application.Current.Resources. The null check is there because a ContentView may have no
        /// Resources dictionary.
        /// </summary>
        private object LookupResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var resource)) {
                return resource;
            }
            return Application.Current.Resources[key];
        }
    }
}
