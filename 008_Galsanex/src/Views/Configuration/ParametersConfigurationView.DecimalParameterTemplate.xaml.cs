/*
 * Builds in code the entry control for editing one decimal configuration parameter. Its numeric
 * limits, value, enabled state, visibility and units are bound to the parameter in its binding
 * context. The help text and placeholder come from multi-value converters that combine the
 * parameter's own fields with those of the nearest ancestor ConfigurationViewModel. Those
 * converters are looked up first in this view's resources, then in the application's, and a
 * missing key throws.
 */
using Galsanex.ViewModel.Configuration;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamarin.Forms;
using Galsanex.Views.Controls;
using System;
using Galsanex.ViewModel.Configuration.Parameters;

namespace Galsanex.Views.Configuration
{
    public partial class ParametersConfigurationView : ContentView
    {
        private EntryView LoadDecimalParameterTemplate()
        {
            var entry = new EntryView();
            // Gives the entry its own name scope, so names registered inside it stay apart from
            // the enclosing view's.
            NameScope.SetNameScope(entry, new NameScope());

            entry.SetValue(NumericEntry.DecimalPlacesProperty, 3);
            entry.SetBinding(NumericEntry.MaximumValueProperty, new Binding("DecimalParameter.MaxValue"));
            entry.SetBinding(NumericEntry.MinimumValueProperty, new Binding("DecimalParameter.MinValue"));
            entry.SetValue(NumericEntry.NumericTypeProperty, NumericType.Decimal);
            // TwoWay so that values typed into the entry are written back to the parameter's
            // Value.
            entry.SetBinding(NumericEntry.ValueProperty, new Binding("Value", BindingMode.TwoWay));
            entry.SetValue(EntryView.ClearButtonVisibilityProperty, ClearButtonVisibility.Never);
            entry.SetValue(EntryView.EntryTypeProperty, EntryType.Numeric);
            entry.SetBinding(VisualElement.IsEnabledProperty, new Binding("IsEditable"));
            entry.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsVisible"));
            entry.SetBinding(EntryView.SuffixTextProperty, new Binding("Units"));

            var helpText = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("ConfigurationParameterDescriptionConverter")
            };
            helpText.Bindings.Add(new Binding("Description"));
            // These two bindings resolve only when the entry sits under an element whose binding
            // context is a ConfigurationViewModel.
            helpText.Bindings.Add(new Binding("Parameters.Count", source: CreateConfigurationSource()));
            helpText.Bindings.Add(new Binding("Description", source: CreateConfigurationSource()));
            entry.SetBinding(ContextualHelp.HelpTextProperty, helpText);

            var placeholder = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("ConfigurationParameterDisplayNameConverter")
            };
            placeholder.Bindings.Add(new Binding("DisplayName"));
            // Including HasChanges makes the placeholder recompute whenever the parameter's
            // modified state changes.
            placeholder.Bindings.Add(new Binding("HasChanges"));
            placeholder.Bindings.Add(new Binding("Parameters.Count", source: CreateConfigurationSource()));
            placeholder.Bindings.Add(new Binding("DisplayName", source: CreateConfigurationSource()));
            placeholder.Bindings.Add(new Binding("HideLabel"));
            entry.SetBinding(EntryView.PlaceholderProperty, placeholder);

            return entry;
        }

        private static RelativeBindingSource CreateConfigurationSource()
        {
            return new RelativeBindingSource(RelativeBindingSourceMode.FindAncestorBindingContext, typeof(ConfigurationViewModel));
        }

        private object FindResource(string key)
        {
            // The view's own dictionary takes precedence, so a local key overrides an
            // application-wide one.
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // Thrown while the template is being built, so a missing converter fails at
            // construction rather than at binding time.
            throw new XamlParseException($"StaticResource not found for key {key}");
        }
    }
}
