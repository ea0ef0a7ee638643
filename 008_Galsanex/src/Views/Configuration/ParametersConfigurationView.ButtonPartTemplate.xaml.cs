/*
 * Builds the data template that shows a button part as an icon button bound to the item's Command
 * and Icon. It also resolves the converter the template needs from the view's resources, then the
 * application's.
 */
using Mvvm.Core;
using Galsanex.ViewModel.Configuration.Parameters;
using Galsanex.ViewModel.Configuration;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Configuration
{
    public partial class ParametersConfigurationView : ContentView
    {
        // Template for a ButtonPartViewModel: an icon button that is hidden and collapsed when it has no command.
        private DataTemplate CreateButtonPartTemplate()
        {
            // The factory runs once per templated item, so each item gets its own button, trigger
            // and resource lookup.
            return new DataTemplate(() =>
            {
                // If the resource is missing or not a converter, nullFalse is null and the
                // bindings below pass Command through unconverted.
                var nullFalse = FindStaticResource("NullFalse") as IValueConverter;

                var button = new IconButton
                {
                    VerticalOptions = LayoutOptions.Center,
                    Margin = new Thickness(0d, 2d, 0d, 0d)
                };
                button.SetBinding(TouchButton.CommandProperty, new Binding("Command"));
                button.SetBinding(IconButton.IconProperty, new Binding("Icon"));
                button.SetBinding(VisualElement.IsVisibleProperty, new Binding("Command", converter: nullFalse));

                // When the converted Command value matches "false", this trigger zeroes the
                // requested height and width.
                var collapseTrigger = new DataTrigger(typeof(IconButton))
                {
                    Binding = new Binding("Command", converter: nullFalse),
                    Value = "false"
                };
                collapseTrigger.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 0d });
                collapseTrigger.Setters.Add(new Setter { Property = VisualElement.WidthRequestProperty, Value = 0d });
                button.Triggers.Add(collapseTrigger);

                return button;
            });
        }

        private object FindStaticResource(string key)
        {
            // View-level resources win over application-wide ones with the same key.
            if (Resources != null && Resources.TryGetValue(key, out var value))
            {
                return value;
            }
            var application = Application.Current;
            if (application != null && application.Resources != null && application.Resources.TryGetValue(key, out value))
            {
                return value;
            }
            // Null when neither dictionary holds the key.
            return null;
        }
    }
}
