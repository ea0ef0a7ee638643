/*
 * Builds a fresh visual tree on each call for a read-only, dropdown-style entry inside a control
 * template. The tree is a vertical StackLayout holding a placeholder label, then a grid with the
 * entry and a tap area laid over it, then a message label. Values come from the templated parent
 * through TemplateBinding, and ProvideStaticResource resolves the converters, colors and styles.
 * The entry is created first and registered by name, so every later trigger and behavior can use
 * the same instance as its Source.
 */
namespace __XamlGeneratedCode__ {
    public partial class __Typedb84450591784d44a4fa476e5715d53b : global::Xamarin.Forms.ResourceDictionary {

        private sealed partial class aa {
            /// <summary>
            /// Returns the root StackLayout typed as object. Each call creates new element
            /// instances. Resource values are whatever ProvideStaticResource finds at that moment.
            /// </summary>
            internal object LoadDataTemplate() {
                global::Xamarin.Forms.StackLayout root = new global::Xamarin.Forms.StackLayout();
                // Created before anything that refers to it. The state triggers and sync behaviors
                // below take this exact instance as their Source.
                global::Xamarin.Forms.Entry entry = new global::Xamarin.Forms.Entry();
                global::Xamarin.Forms.Internals.NameScope nameScope = new global::Xamarin.Forms.Internals.NameScope();
                // The scope is attached to the root, so the PART_Entry name registered next can be
                // looked up from the inflated tree.
                global::Xamarin.Forms.Internals.NameScope.SetNameScope(root, nameScope);
                ((global::Xamarin.Forms.Internals.INameScope)nameScope).RegisterName("PART_Entry", entry);
                // A freshly created Entry has no StyleId, so it takes the registered name.
                if (entry.StyleId == null) {
                    entry.StyleId = "PART_Entry";
                }

                // The control's Padding becomes the outer margin of the whole layout. For example,
                // Padding 10 gives the root a margin of 10 on every side.
                root.SetBinding(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.TemplateBinding("Padding"));
                root.SetBinding(global::Xamarin.Forms.View.HorizontalOptionsProperty, new global::Xamarin.Forms.TemplateBinding("HorizontalOptions"));
                root.SetValue(global::Xamarin.Forms.StackLayout.OrientationProperty, global::Xamarin.Forms.StackOrientation.Vertical);
                root.SetBinding(global::Xamarin.Forms.View.VerticalOptionsProperty, new global::Xamarin.Forms.TemplateBinding("VerticalOptions"));

                global::Xamarin.Forms.Label placeholderLabel = new global::Xamarin.Forms.Label();
                // Indents the placeholder label by 4 on the left and right.
                placeholderLabel.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(4d, 0d, 4d, 0d));
                // The whole label stays hidden while the templated parent's Placeholder is turned
                // false by the converter named IsNotNullOrEmptyConverter.
                placeholderLabel.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, new global::Xamarin.Forms.TemplateBinding("Placeholder", converter: (global::Xamarin.Forms.IValueConverter)ProvideStaticResource("IsNotNullOrEmptyConverter")));
                ((global::Xamarin.Forms.Internals.IDynamicResourceHandler)placeholderLabel).SetDynamicResource(global::Xamarin.Forms.VisualElement.StyleProperty, "EntryLabelStyle");

                // This trigger and the next one work as a pair on the templated parent's Text.
                // With text present, the label shows the Placeholder above the field. With empty
                // text, the label text is cleared, leaving the hint to the entry's own Placeholder
                // (bound further down). For example, Text "" leaves the label blank, and Text
                // "Red" makes the label show the placeholder.
                global::Xamarin.Forms.DataTrigger textPresentTrigger = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
                textPresentTrigger.Binding = new global::Xamarin.Forms.Binding("Text", converter: (global::Xamarin.Forms.IValueConverter)ProvideStaticResource("IsNotNullOrEmptyConverter"), source: global::Xamarin.Forms.RelativeBindingSource.TemplatedParent);
                // The trigger applies its setter when the converted binding value matches this
                // value.
                textPresentTrigger.Value = "True";
                textPresentTrigger.Setters.Add(new global::Xamarin.Forms.Setter {
                    Property = global::Xamarin.Forms.Label.TextProperty,
                    Value = new global::Xamarin.Forms.TemplateBinding("Placeholder")
                });
                placeholderLabel.Triggers.Add(textPresentTrigger);

                global::Xamarin.Forms.DataTrigger textEmptyTrigger = new global::Xamarin.Forms.DataTrigger(typeof(global::Xamarin.Forms.Label));
                // Uses the opposite converter, so at most one of the two triggers is active for a
                // given Text.
                textEmptyTrigger.Binding = new global::Xamarin.Forms.Binding("Text", converter: (global::Xamarin.Forms.IValueConverter)ProvideStaticResource("IsNullOrEmptyConverter"), source: global::Xamarin.Forms.RelativeBindingSource.TemplatedParent);
                textEmptyTrigger.Value = "True";
                textEmptyTrigger.Setters.Add(new global::Xamarin.Forms.Setter {
                    Property = global::Xamarin.Forms.Label.TextProperty,
                    Value = null
                });
                placeholderLabel.Triggers.Add(textEmptyTrigger);

                // States in this group are chosen by ValidationErrorTrigger instances that watch
                // the shared entry, one with HasError true and one with HasError false.
                global::Xamarin.Forms.VisualStateGroup placeholderGroup = new global::Xamarin.Forms.VisualStateGroup { Name = "Common" };

                global::Xamarin.Forms.VisualState placeholderErrorState = new global::Xamarin.Forms.VisualState { Name = "Error" };
                placeholderErrorState.StateTriggers.Add(new global::Galsanex.Views.Behaviors.ValidationErrorTrigger {
                    HasError = true,
                    Source = entry
                });
                global::Xamarin.Forms.Setter errorColorSetter = new global::Xamarin.Forms.Setter { Property = global::Xamarin.Forms.Label.TextColorProperty };
                // Picks LightErrorColor or DarkErrorColor from resources, according to the app
                // theme.
                global::Xamarin.Forms.Xaml.AppThemeBindingExtension errorColor = new global::Xamarin.Forms.Xaml.AppThemeBindingExtension();
                errorColor.Light = ProvideStaticResource("LightErrorColor");
                errorColor.Dark = ProvideStaticResource("DarkErrorColor");
                global::Xamarin.Forms.Xaml.Internals.XamlServiceProvider errorColorServices = new global::Xamarin.Forms.Xaml.Internals.XamlServiceProvider();
                // Gives the extension its target: the setter's Value property, the chain of
                // parents from the setter up to the root, and the name scope. It then produces a
                // BindingBase for that setter.
                errorColorServices.Add(typeof(global::Xamarin.Forms.Xaml.IProvideValueTarget), new global::Xamarin.Forms.Xaml.Internals.SimpleValueTargetProvider(new object[] { errorColorSetter, placeholderErrorState, placeholderGroup, placeholderLabel, root }, typeof(global::Xamarin.Forms.Setter).GetProperty("Value"), nameScope));
                errorColorSetter.Value = ((global::Xamarin.Forms.Xaml.IMarkupExtension<global::Xamarin.Forms.BindingBase>)errorColor).ProvideValue(errorColorServices);
                placeholderErrorState.Setters.Add(errorColorSetter);
                placeholderGroup.States.Add(placeholderErrorState);

                global::Xamarin.Forms.VisualState placeholderValidState = new global::Xamarin.Forms.VisualState { Name = "Valid" };
                placeholderValidState.StateTriggers.Add(new global::Galsanex.Views.Behaviors.ValidationErrorTrigger {
                    HasError = false,
                    Source = entry
                });
                // In the Valid state the label color follows the templated parent's TextColor
                // instead of a fixed resource.
                placeholderValidState.Setters.Add(new global::Xamarin.Forms.Setter {
                    Property = global::Xamarin.Forms.Label.TextColorProperty,
                    Value = new global::Xamarin.Forms.Binding("TextColor", source: global::Xamarin.Forms.RelativeBindingSource.TemplatedParent)
                });
                placeholderGroup.States.Add(placeholderValidState);

                global::Xamarin.Forms.VisualStateGroupList placeholderGroups = new global::Xamarin.Forms.VisualStateGroupList();
                placeholderGroups.Add(placeholderGroup);
                // The group list is attached only after both states and their setters are
                // complete.
                placeholderLabel.SetValue(global::Xamarin.Forms.VisualStateManager.VisualStateGroupsProperty, placeholderGroups);
                root.Children.Add(placeholderLabel);

                global::Xamarin.Forms.Grid entryGrid = new global::Xamarin.Forms.Grid();
                // Configures the entry through MaterialEntryEffect's attached properties: no clear
                // button, dropdown mode, suffix text bound from the templated parent.
                entry.SetValue(global::Galsanex.Views.Effects.MaterialEntryEffect.ClearButtonVisibilityProperty, global::Xamarin.Forms.ClearButtonVisibility.Never);
                entry.SetValue(global::Galsanex.Views.Effects.MaterialEntryEffect.IsDropdownEntryProperty, true);
                entry.SetValue(global::Galsanex.Views.Effects.MaterialEntryEffect.IsEnabledProperty, true);
                entry.SetBinding(global::Galsanex.Views.Effects.MaterialEntryEffect.SuffixTextProperty, new global::Xamarin.Forms.TemplateBinding("SuffixText"));
                entry.SetValue(global::Galsanex.Views.Effects.MaterialThemeFixEffect.IsEnabledProperty, true);
                // With InputTransparent and IsReadOnly set, the entry neither takes typing nor
                // receives taps. Selection is left to the tap area added after it.
                entry.SetValue(global::Xamarin.Forms.VisualElement.InputTransparentProperty, true);
                entry.SetValue(global::Xamarin.Forms.InputView.IsReadOnlyProperty, true);
                entry.SetBinding(global::Xamarin.Forms.Entry.PlaceholderProperty, new global::Xamarin.Forms.TemplateBinding("Placeholder"));
                // The style is assigned after the local values. In Xamarin.Forms, local values
                // take precedence over style setters, so the values above are kept.
                entry.Style = (global::Xamarin.Forms.Style)ProvideStaticResource("EntryStyle");
                entryGrid.Children.Add(entry);

                // Added to the same grid after the entry, with default row and column 0. It
                // therefore sits in the same cell and is drawn over the entry. Its TappedCommand
                // comes from the templated parent's SelectorTappedCommand.
                global::Xamarin.Forms.Grid selectorTapArea = new global::Xamarin.Forms.Grid();
                selectorTapArea.SetBinding(global::Galsanex.Views.Interaction.TappedCommandProperty, new global::Xamarin.Forms.TemplateBinding("SelectorTappedCommand"));
                // The transparent background keeps the entry visible beneath the overlay.
                selectorTapArea.SetValue(global::Xamarin.Forms.VisualElement.BackgroundColorProperty, global::Xamarin.Forms.Color.Transparent);
                entryGrid.Children.Add(selectorTapArea);
                root.Children.Add(entryGrid);

                global::Xamarin.Forms.Label messageLabel = new global::Xamarin.Forms.Label();
                // Indented 8 on the left, compared with 4 for the placeholder label. WordWrap lets
                // long messages span several lines.
                messageLabel.SetValue(global::Xamarin.Forms.View.MarginProperty, new global::Xamarin.Forms.Thickness(8d, 0d, 4d, 0d));
                messageLabel.SetValue(global::Xamarin.Forms.Label.LineBreakModeProperty, global::Xamarin.Forms.LineBreakMode.WordWrap);
                // Each PropertySyncBehavior pairs the shared entry with one attached property:
                // Validation.Errors, Validation.HasErrors and ContextualHelp.HelpText.
                // ErrorHelpDisplayBehavior is added after all three.
                messageLabel.Behaviors.Add(new global::Galsanex.Views.Behaviors.PropertySyncBehavior {
                    Source = entry,
                    Property = global::Galsanex.Validation.ErrorsProperty
                });
                messageLabel.Behaviors.Add(new global::Galsanex.Views.Behaviors.PropertySyncBehavior {
                    Source = entry,
                    Property = global::Galsanex.Validation.HasErrorsProperty
                });
                messageLabel.Behaviors.Add(new global::Galsanex.Views.Behaviors.PropertySyncBehavior {
                    Source = entry,
                    Property = global::Galsanex.ContextualHelp.HelpTextProperty
                });
                messageLabel.Behaviors.Add(new global::Galsanex.Views.Behaviors.ErrorHelpDisplayBehavior());

                global::Xamarin.Forms.VisualStateGroup messageGroup = new global::Xamarin.Forms.VisualStateGroup { Name = "Common" };

                // Same pattern as the placeholder group, but the states swap the label's style
                // between ErrorTextStyle and HelpTextStyle. These are dynamic resources, so a
                // later change to either resource reaches the label.
                global::Xamarin.Forms.VisualState messageErrorState = new global::Xamarin.Forms.VisualState { Name = "Error" };
                messageErrorState.StateTriggers.Add(new global::Galsanex.Views.Behaviors.ValidationErrorTrigger {
                    HasError = true,
                    Source = entry
                });
                messageErrorState.Setters.Add(new global::Xamarin.Forms.Setter {
                    Property = global::Xamarin.Forms.VisualElement.StyleProperty,
                    Value = new global::Xamarin.Forms.Internals.DynamicResource("ErrorTextStyle")
                });
                messageGroup.States.Add(messageErrorState);

                global::Xamarin.Forms.VisualState messageValidState = new global::Xamarin.Forms.VisualState { Name = "Valid" };
                messageValidState.StateTriggers.Add(new global::Galsanex.Views.Behaviors.ValidationErrorTrigger {
                    HasError = false,
                    Source = entry
                });
                messageValidState.Setters.Add(new global::Xamarin.Forms.Setter {
                    Property = global::Xamarin.Forms.VisualElement.StyleProperty,
                    Value = new global::Xamarin.Forms.Internals.DynamicResource("HelpTextStyle")
                });
                messageGroup.States.Add(messageValidState);

                global::Xamarin.Forms.VisualStateGroupList messageGroups = new global::Xamarin.Forms.VisualStateGroupList();
                messageGroups.Add(messageGroup);
                messageLabel.SetValue(global::Xamarin.Forms.VisualStateManager.VisualStateGroupsProperty, messageGroups);
                root.Children.Add(messageLabel);

                // The caller receives the root. The entry is reachable under PART_Entry through
                // the root's name scope.
                return root;
            }

            /// <summary>
            /// Walks parentValues in order and returns the first match. It checks a parent that is
            /// a ResourceDictionary directly, and a parent that is a VisualElement through its
            /// Resources. For example, if the first parent dictionary holds "EntryStyle", that
            /// value wins over any entry with the same key in the application resources.
            /// </summary>
            private object ProvideStaticResource(string key) {
                foreach (object parent in parentValues) {
                    if (parent is global::Xamarin.Forms.ResourceDictionary dictionary && dictionary.TryGetValue(key, out object dictionaryValue)) {
                        return dictionaryValue;
                    }
                    // Resources may be null on an element, so it is checked before lookup.
                    if (parent is global::Xamarin.Forms.VisualElement element && element.Resources != null && element.Resources.TryGetValue(key, out object elementValue)) {
                        return elementValue;
                    }
                }
                // Application resources are consulted only after no parent has the key, and only
                // when an application exists.
                if (global::Xamarin.Forms.Application.Current != null && global::Xamarin.Forms.Application.Current.Resources.TryGetValue(key, out object applicationValue)) {
                    return applicationValue;
                }
                // Throwing here makes a missing key fail while the template loads, rather than
                // passing null into a cast or setter.
                throw new global::System.Collections.Generic.KeyNotFoundException($"StaticResource not found for key {key}");
            }
        }
    }
}
