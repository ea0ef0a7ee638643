#pragma warning disable 1591
using System.Collections.Generic;
using System.Reflection;
using Galsanex;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace __XamlGeneratedCode__
{
    public partial class __Typee1389fc74d4449179260dffbae52ac2b : ResourceDictionary
    {
        private sealed partial class z
        {
            internal object LoadDataTemplate()
            {
                var layout = new StackLayout();
                var layoutScope = new NameScope();
                NameScope.SetNameScope(layout, layoutScope);
                var entry = new Entry();
                ((INameScope)layoutScope).RegisterName("PART_Entry", entry);
                if (entry.StyleId == null)
                {
                    entry.StyleId = "PART_Entry";
                }

                layout.SetBinding(View.MarginProperty, new TemplateBinding("Padding"));
                layout.SetBinding(View.HorizontalOptionsProperty, new TemplateBinding("HorizontalOptions"));
                layout.Orientation = StackOrientation.Vertical;
                layout.SetBinding(View.VerticalOptionsProperty, new TemplateBinding("VerticalOptions"));

                var placeholderLabel = new Label { Margin = new Thickness(4, 0, 4, 0) };
                placeholderLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new TemplateBinding("Placeholder", converter: (IValueConverter)FindResource("IsNotNullOrEmptyConverter")));
                placeholderLabel.SetDynamicResource(VisualElement.StyleProperty, "EntryLabelStyle");

                var hasTextTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("Text",
                        converter: (IValueConverter)FindResource("IsNotNullOrEmptyConverter"),
                        source: RelativeBindingSource.TemplatedParent),
                    Value = "True"
                };
                hasTextTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = new TemplateBinding("Placeholder") });
                placeholderLabel.Triggers.Add(hasTextTrigger);

                var noTextTrigger = new DataTrigger(typeof(Label))
                {
                    Binding = new Binding("Text",
                        converter: (IValueConverter)FindResource("IsNullOrEmptyConverter"),
                        source: RelativeBindingSource.TemplatedParent),
                    Value = "True"
                };
                noTextTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = null });
                placeholderLabel.Triggers.Add(noTextTrigger);

                var placeholderStates = new VisualStateGroup { Name = "Common" };
                var placeholderErrorState = new VisualState { Name = "Error" };
                placeholderErrorState.StateTriggers.Add(new ValidationErrorTrigger { HasError = true, Source = entry });
                var errorColorSetter = new Setter { Property = Label.TextColorProperty };
                errorColorSetter.Value = CreateAppThemeBinding(errorColorSetter, FindResource("LightErrorColor"), FindResource("DarkErrorColor"));
                placeholderErrorState.Setters.Add(errorColorSetter);
                placeholderStates.States.Add(placeholderErrorState);

                var placeholderValidState = new VisualState { Name = "Valid" };
                placeholderValidState.StateTriggers.Add(new ValidationErrorTrigger { HasError = false, Source = entry });
                placeholderValidState.Setters.Add(new Setter
                {
                    Property = Label.TextColorProperty,
                    Value = new Binding("TextColor", source: RelativeBindingSource.TemplatedParent)
                });
                placeholderStates.States.Add(placeholderValidState);

                var placeholderStateGroups = new VisualStateGroupList();
                placeholderStateGroups.Add(placeholderStates);
                placeholderLabel.SetValue(VisualStateManager.VisualStateGroupsProperty, placeholderStateGroups);
                layout.Children.Add(placeholderLabel);

                entry.SetBinding(MaterialEntryEffect.ClearButtonVisibilityProperty, new TemplateBinding("ClearButtonVisibility"));
                entry.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
                entry.SetBinding(MaterialEntryEffect.IsPasswordEntryProperty, new TemplateBinding("IsPassword"));
                entry.SetBinding(MaterialEntryEffect.SuffixTextProperty, new TemplateBinding("SuffixText"));
                entry.SetValue(MaterialThemeFixEffect.IsEnabledProperty, true);
                entry.SetBinding(Entry.PlaceholderProperty, new TemplateBinding("Placeholder"));
                entry.Style = (Style)FindResource("EntryStyle");
                layout.Children.Add(entry);

                var helpLabel = new Label
                {
                    Margin = new Thickness(8, 0, 4, 0),
                    LineBreakMode = LineBreakMode.WordWrap
                };
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = Validation.ErrorsProperty });
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = Validation.HasErrorsProperty });
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = ContextualHelp.HelpTextProperty });
                helpLabel.Behaviors.Add(new ErrorHelpDisplayBehavior());

                var helpStates = new VisualStateGroup { Name = "Common" };
                var helpErrorState = new VisualState { Name = "Error" };
                helpErrorState.StateTriggers.Add(new ValidationErrorTrigger { HasError = true, Source = entry });
                helpErrorState.Setters.Add(new Setter { Property = VisualElement.StyleProperty, Value = new DynamicResource("ErrorTextStyle") });
                helpStates.States.Add(helpErrorState);

                var helpValidState = new VisualState { Name = "Valid" };
                helpValidState.StateTriggers.Add(new ValidationErrorTrigger { HasError = false, Source = entry });
                helpValidState.Setters.Add(new Setter { Property = VisualElement.StyleProperty, Value = new DynamicResource("HelpTextStyle") });
                helpStates.States.Add(helpValidState);

                var helpStateGroups = new VisualStateGroupList();
                helpStateGroups.Add(helpStates);
                helpLabel.SetValue(VisualStateManager.VisualStateGroupsProperty, helpStateGroups);
                layout.Children.Add(helpLabel);

                return layout;
            }

            private object FindResource(string key)
            {
                foreach (var parent in parentValues)
                {
                    if (parent is IResourcesProvider provider && provider.IsResourcesCreated && provider.Resources.TryGetValue(key, out var value))
                    {
                        return value;
                    }
                    if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out value))
                    {
                        return value;
                    }
                }
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out var applicationValue))
                {
                    return applicationValue;
                }
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }

            private static BindingBase CreateAppThemeBinding(Setter setter, object light, object dark)
            {
                var extension = new AppThemeBindingExtension { Light = light, Dark = dark };
                var serviceProvider = new XamlServiceProvider();
                serviceProvider.Add(typeof(IProvideValueTarget),
                    new SimpleValueTargetProvider(new object[] { setter }, typeof(Setter).GetRuntimeProperty("Value"), new NameScope()));
                return ((IMarkupExtension<BindingBase>)extension).ProvideValue(serviceProvider);
            }
        }
    }
}
