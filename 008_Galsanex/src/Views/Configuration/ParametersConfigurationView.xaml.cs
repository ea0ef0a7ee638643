/*
 * Builds the editor control for one integer configuration parameter, binding its limits, value,
 * enabled and visible state, units, help text and placeholder to the parameter item in its binding
 * context. Help text and placeholder also draw on the nearest ancestor ConfigurationViewModel.
 * Converters are looked up by key in this view's resources first, then the application's.
 */
using Galsanex.ViewModel.Configuration;
using Galsanex.Views.Controls;
using Xamarin.Forms;

namespace Galsanex.Views.Configuration {
    public partial class ParametersConfigurationView : ContentView {
        private object LoadDataTemplate() {
            var entry = new EntryView();
            entry.SetBinding(NumericEntry.MaximumValueProperty, new Binding("NumericParameter.MaxValue"));
            entry.SetBinding(NumericEntry.MinimumValueProperty, new Binding("NumericParameter.MinValue"));
            entry.SetValue(NumericEntry.NumericTypeProperty, NumericType.Integer);
            // If neither resource dictionary holds the key, FindResource returns null and the
            // value binding runs without a converter.
            entry.SetBinding(NumericEntry.ValueProperty, new Binding("Value", converter: FindResource<IValueConverter>("IntToDoubleConverter")));
            entry.SetValue(EntryView.ClearButtonVisibilityProperty, ClearButtonVisibility.Never);
            entry.SetValue(EntryView.EntryTypeProperty, EntryType.Numeric);
            entry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEditable"));
            entry.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible"));
            entry.SetBinding(EntryView.SuffixTextProperty, new Binding("Units"));
            // The converter gets the item's Description plus the enclosing configuration's
            // parameter count and description.
            entry.SetBinding(ContextualHelp.HelpTextProperty, new MultiBinding {
                Converter = FindResource<IMultiValueConverter>("ConfigurationParameterDescriptionConverter"),
                Bindings = {
                    new Binding("Description"),
                    new Binding("Parameters.Count", source: ConfigurationSource()),
                    new Binding("Description", source: ConfigurationSource())
                }
            });
            // The converter receives these five values by position, so reordering the bindings
            // changes what it reads.
            entry.SetBinding(EntryView.PlaceholderProperty, new MultiBinding {
                Converter = FindResource<IMultiValueConverter>("ConfigurationParameterDisplayNameConverter"),
                Bindings = {
                    new Binding("DisplayName"),
                    new Binding("HasChanges"),
                    new Binding("Parameters.Count", source: ConfigurationSource()),
                    new Binding("DisplayName", source: ConfigurationSource()),
                    new Binding("HideLabel")
                }
            });
            return entry;
        }

        private static RelativeBindingSource ConfigurationSource() {
            // Resolves to the binding context of the first ancestor whose context is a
            // ConfigurationViewModel.
            return new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ConfigurationViewModel));
        }

        private T FindResource<T>(string key) where T : class {
            object value;
            // A key found here but holding another type yields null through the cast and does not
            // fall back to application resources.
            if (Resources != null && Resources.TryGetValue(key, out value))
                return value as T;
            if (Application.Current != null && Application.Current.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value as T;
            return null;
        }
    }
}
