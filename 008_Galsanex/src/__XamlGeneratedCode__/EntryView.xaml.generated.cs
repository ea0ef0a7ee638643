/*
 * Builds the visual tree for a templated entry control: a caption label above a text Entry and a
 * help or error label below it, all inside a vertical StackLayout with its own name scope.
 * LoadDataTemplate creates the Entry first so that the labels' validation triggers and behaviors
 * can use it as their source. It then ties layout and text properties to the templated parent
 * through TemplateBinding. Converters, styles and colors come from FindStaticResource, which
 * checks the parent values before the application resources and throws when a key is missing.
 */
namespace __XamlGeneratedCode__ {
    using System.Collections.Generic;
    using System.Reflection;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Xamarin.Forms.Xaml;
    using Xamarin.Forms.Xaml.Internals;
    using global::Galsanex.Views.Behaviors;
    using global::Galsanex.Views.Effects;

    public partial class __Typedb84450591784d44a4fa476e5715d53b : global::Xamarin.Forms.ResourceDictionary {

        private sealed partial class z {

            /// <summary>
            /// Each call builds a fresh tree and returns the StackLayout root, so each templated
            /// control gets its own Entry, labels, triggers and name scope.
            /// </summary>
            internal object LoadDataTemplate() {
                var rootLayout = new StackLayout();
                var nameScope = new NameScope();
                // Attaching the scope to the root lets the Entry be found by the name PART_Entry
                // from inside this tree.
                NameScope.SetNameScope(rootLayout, nameScope);

                // The Entry is created before the labels because their state triggers and
                // behaviors take it as Source, but it is added to the layout only after the
                // caption.
                var entry = new Entry();
                ((INameScope)nameScope).RegisterName("PART_Entry", entry);
                // An existing StyleId is kept, and only a null one is set to the registered name.
                if (entry.StyleId == null) {
                    entry.StyleId = "PART_Entry";
                }

                // The parent's Padding drives the root's Margin, so padding set on the control
                // spaces the whole stack, labels included.
                rootLayout.SetBinding(View.MarginProperty, new TemplateBinding("Padding"));
                rootLayout.SetBinding(View.HorizontalOptionsProperty, new TemplateBinding("HorizontalOptions"));
                rootLayout.SetValue(StackLayout.OrientationProperty, StackOrientation.Vertical);
                rootLayout.SetBinding(View.VerticalOptionsProperty, new TemplateBinding("VerticalOptions"));

                // Placeholder caption above the entry
                var placeholderLabel = new Label();
                placeholderLabel.SetValue(View.MarginProperty, new Thickness(4, 0, 4, 0));
                placeholderLabel.SetBinding(VisualElement.IsVisibleProperty,
                    new TemplateBinding("Placeholder", converter: (IValueConverter)FindStaticResource("IsNotNullOrEmptyConverter")));
                ((IDynamicResourceHandler)placeholderLabel).SetDynamicResource(VisualElement.StyleProperty, "EntryLabelStyle");

                // Once the parent's Text is non-empty, the caption takes the Placeholder value, so
                // the hint stays readable above the field after typed text replaces the Entry's
                // own placeholder.
                var textFilledTrigger = new DataTrigger(typeof(Label)) {
                    Binding = new Binding("Text",
                        converter: (IValueConverter)FindStaticResource("IsNotNullOrEmptyConverter"),
                        source: RelativeBindingSource.TemplatedParent),
                    Value = "True",
                };
                textFilledTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = new TemplateBinding("Placeholder") });
                placeholderLabel.Triggers.Add(textFilledTrigger);

                var textEmptyTrigger = new DataTrigger(typeof(Label)) {
                    Binding = new Binding("Text",
                        converter: (IValueConverter)FindStaticResource("IsNullOrEmptyConverter"),
                        source: RelativeBindingSource.TemplatedParent),
                    Value = "True",
                };
                // While Text is empty, the caption text is cleared, and the hint shows only inside
                // the Entry.
                textEmptyTrigger.Setters.Add(new Setter { Property = Label.TextProperty, Value = null });
                placeholderLabel.Triggers.Add(textEmptyTrigger);

                // The caption's colour follows the Entry's validation result: Error while the
                // Entry has errors, and Valid otherwise.
                var placeholderCommon = new VisualStateGroup { Name = "Common" };

                var placeholderError = new VisualState { Name = "Error" };
                placeholderError.StateTriggers.Add(new ValidationErrorTrigger { HasError = true, Source = entry });
                var errorColorSetter = new Setter { Property = Label.TextColorProperty };
                var errorColor = new AppThemeBindingExtension {
                    Light = FindStaticResource("LightErrorColor"),
                    Dark = FindStaticResource("DarkErrorColor"),
                };
                // The AppThemeBinding extension needs a service provider that names the Setter's
                // Value property as its target. It yields a binding that switches between the
                // light and dark error colours with the app theme.
                var themeServices = new XamlServiceProvider();
                themeServices.Add(typeof(IProvideValueTarget),
                    new SimpleValueTargetProvider(new object[] { errorColorSetter }, typeof(Setter).GetRuntimeProperty("Value"), nameScope));
                errorColorSetter.Value = ((IMarkupExtension<BindingBase>)errorColor).ProvideValue(themeServices);
                placeholderError.Setters.Add(errorColorSetter);
                placeholderCommon.States.Add(placeholderError);

                var placeholderValid = new VisualState { Name = "Valid" };
                placeholderValid.StateTriggers.Add(new ValidationErrorTrigger { HasError = false, Source = entry });
                // In the Valid state the caption falls back to the templated parent's TextColor.
                placeholderValid.Setters.Add(new Setter {
                    Property = Label.TextColorProperty,
                    Value = new Binding("TextColor", source: RelativeBindingSource.TemplatedParent),
                });
                placeholderCommon.States.Add(placeholderValid);

                var placeholderGroups = new VisualStateGroupList();
                placeholderGroups.Add(placeholderCommon);
                placeholderLabel.SetValue(VisualStateManager.VisualStateGroupsProperty, placeholderGroups);
                rootLayout.Children.Add(placeholderLabel);

                // Text entry
                entry.SetBinding(MaterialEntryEffect.ClearButtonVisibilityProperty, new TemplateBinding("ClearButtonVisibility"));
                // Both effects are switched on here without any condition, while the clear button,
                // password mode and suffix text follow the parent.
                entry.SetValue(MaterialEntryEffect.IsEnabledProperty, true);
                entry.SetBinding(MaterialEntryEffect.IsPasswordEntryProperty, new TemplateBinding("IsPassword"));
                entry.SetBinding(MaterialEntryEffect.SuffixTextProperty, new TemplateBinding("SuffixText"));
                entry.SetValue(MaterialThemeFixEffect.IsEnabledProperty, true);
                entry.SetBinding(Entry.PlaceholderProperty, new TemplateBinding("Placeholder"));
                // EntryStyle is read once, when the tree is built; if the key is missing, this
                // call throws KeyNotFoundException.
                entry.Style = (Style)FindStaticResource("EntryStyle");
                rootLayout.Children.Add(entry);

                // Help / error line below the entry
                var helpLabel = new Label();
                helpLabel.SetValue(View.MarginProperty, new Thickness(8, 0, 4, 0));
                helpLabel.SetValue(Label.LineBreakModeProperty, LineBreakMode.WordWrap);
                // Each PropertySyncBehavior gets the Entry as Source and one attached property:
                // validation errors, the error flag or the contextual help text.
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = global::Galsanex.Validation.ErrorsProperty });
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = global::Galsanex.Validation.HasErrorsProperty });
                helpLabel.Behaviors.Add(new PropertySyncBehavior { Source = entry, Property = global::Galsanex.ContextualHelp.HelpTextProperty });
                helpLabel.Behaviors.Add(new ErrorHelpDisplayBehavior());

                var helpCommon = new VisualStateGroup { Name = "Common" };

                // Unlike the caption, the help line swaps whole styles. DynamicResource keeps it
                // updated if ErrorTextStyle or HelpTextStyle is replaced in the resources.
                var helpError = new VisualState { Name = "Error" };
                helpError.StateTriggers.Add(new ValidationErrorTrigger { HasError = true, Source = entry });
                helpError.Setters.Add(new Setter { Property = VisualElement.StyleProperty, Value = new DynamicResource("ErrorTextStyle") });
                helpCommon.States.Add(helpError);

                var helpValid = new VisualState { Name = "Valid" };
                helpValid.StateTriggers.Add(new ValidationErrorTrigger { HasError = false, Source = entry });
                helpValid.Setters.Add(new Setter { Property = VisualElement.StyleProperty, Value = new DynamicResource("HelpTextStyle") });
                helpCommon.States.Add(helpValid);

                var helpGroups = new VisualStateGroupList();
                helpGroups.Add(helpCommon);
                helpLabel.SetValue(VisualStateManager.VisualStateGroupsProperty, helpGroups);
                rootLayout.Children.Add(helpLabel);

                return rootLayout;
            }

            /// <summary>
            /// Walks parentValues in order and accepts either a ResourceDictionary or a
            /// VisualElement's Resources, so the first one holding the key wins. The application
            /// resources are the last resort.
            /// </summary>
            private object FindStaticResource(string key) {
                if (parentValues != null) {
                    foreach (var parent in parentValues) {
                        if (parent is ResourceDictionary dictionary && dictionary.TryGetValue(key, out var value)) {
                            return value;
                        }
                        if (parent is VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out value)) {
                            return value;
                        }
                    }
                }
                // If Application.Current is null, the lookup goes straight to the exception.
                var appResources = Application.Current?.Resources;
                if (appResources != null && appResources.TryGetValue(key, out var appValue)) {
                    return appValue;
                }
                // A missing key stops the whole template build with this exception.
                throw new KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
