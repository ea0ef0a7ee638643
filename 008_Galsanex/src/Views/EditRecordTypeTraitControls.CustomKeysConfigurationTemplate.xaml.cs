/*
 * Builds a data template whose content stacks a header entry, a multi-value switch, a list of
 * custom keys and an add button, each bound by name to the CustomKeysConfigurationControl members,
 * resolved against whatever binding context the template's content receives.
 */
#pragma warning disable CS8524
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel;

namespace Galsanex.Views
{
    public partial class EditRecordTypeTraitControls : ContentView
    {
        internal static DataTemplate CreateCustomKeysConfigurationTemplate()
        {
            // The factory runs each time the template creates content, so every item gets its own
            // controls and bindings.
            return new DataTemplate(() =>
            {
                var headerEntry = new Entry();
                // Two-way mode writes user edits back to Header; the switch below does the same
                // for IsMultiValue.
                headerEntry.SetBinding(Entry.TextProperty, nameof(CustomKeysConfigurationControl.Header), BindingMode.TwoWay);

                var multiValueSwitch = new Switch();
                multiValueSwitch.SetBinding(Switch.IsToggledProperty, nameof(CustomKeysConfigurationControl.IsMultiValue), BindingMode.TwoWay);

                var customKeysLayout = new StackLayout();
                // Only the items source is bound; no item template is set here.
                customKeysLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(CustomKeysConfigurationControl.CustomKeys));

                var addCustomKeyButton = new Button();
                // No text is set, so the bound command alone gives the button its behavior.
                addCustomKeyButton.SetBinding(Button.CommandProperty, nameof(CustomKeysConfigurationControl.AddCustomKeyCommand));

                return new StackLayout
                {
                    Children =
                    {
                        headerEntry,
                        multiValueSwitch,
                        customKeysLayout,
                        addCustomKeyButton
                    }
                };
            });
        }
    }
}
#pragma warning restore CS8524
