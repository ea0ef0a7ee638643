/*
 * Builds, in code, the visual tree for editing a yes/no field: a help-text label above a
 * horizontal pair of icon buttons, wrapped in a TraitDataInputContentControl that the template
 * returns. The local functions share one name scope. StaticResource looks up a resource key.
 * ThemedSetter turns a light/dark key pair into a Setter whose value follows the app theme.
 * StateTrigger groups such setters under a data trigger. ChoiceButton combines these so each
 * button recolors itself from a bound state flag.
 */
using System.Collections.Generic;
using System.Reflection;
using Galsanex.Model;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private sealed partial class BoolEditorTemplate
        {
            internal object LoadDataTemplate()
            {
                var inputControl = new TraitDataInputContentControl();
                var scope = new Xamarin.Forms.Internals.NameScope();
                // The scope is attached to the root first because every resource lookup below
                // passes this same scope to its value target provider.
                Xamarin.Forms.Internals.NameScope.SetNameScope(inputControl, scope);

                object StaticResource(string key)
                {
                    var serviceProvider = new XamlServiceProvider();
                    serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(parentValues, null, scope));
                    return new StaticResourceExtension { Key = key }.ProvideValue(serviceProvider);
                }

                Setter ThemedSetter(BindableProperty property, string lightKey, string darkKey)
                {
                    var setter = new Setter { Property = property };
                    var themeBinding = new AppThemeBindingExtension { Light = StaticResource(lightKey), Dark = StaticResource(darkKey) };
                    var serviceProvider = new XamlServiceProvider();
                    // The target provider names the setter and its Value property, so the theme
                    // binding knows which object and property it is producing a value for.
                    serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(new object[] { setter }, typeof(Setter).GetRuntimeProperty("Value"), scope));
                    setter.Value = ((IMarkupExtension<BindingBase>)themeBinding).ProvideValue(serviceProvider);
                    return setter;
                }

                DataTrigger StateTrigger(string statePath, string value, params Setter[] setters)
                {
                    // TargetNullValue of "False" makes a null state match the "False" trigger, so
                    // a button whose flag is null shows the unselected colors.
                    var trigger = new DataTrigger(typeof(IconButton))
                    {
                        Binding = new Binding(statePath) { TargetNullValue = "False" },
                        Value = value
                    };
                    foreach (var setter in setters)
                        trigger.Setters.Add(setter);
                    return trigger;
                }

                IconButton ChoiceButton(string commandPath, AppIcon icon, string namePath, string statePath,
                    string lightColorKey, string darkColorKey, string lightOnColorKey, string darkOnColorKey)
                {
                    var button = new IconButton();
                    button.SetBinding(TouchButton.CommandProperty, new Binding(commandPath));
                    button.SetValue(IconButton.IconProperty, icon);
                    button.SetBinding(LabelButton.LabelTextProperty, new Binding(namePath));
                    button.Style = (Style)StaticResource("AlternateIconButtonStyle");
                    // When the bound flag is "True", the button takes the accent colors passed in
                    // by the caller: the error pair for the False button and the success pair for
                    // the True button.
                    button.Triggers.Add(StateTrigger(statePath, "True",
                        ThemedSetter(TouchButton.BackgroundColorProperty, lightColorKey, darkColorKey),
                        ThemedSetter(IconButton.IconColorProperty, lightOnColorKey, darkOnColorKey),
                        ThemedSetter(LabelButton.LabelTextColorProperty, lightOnColorKey, darkOnColorKey)));
                    // Otherwise both buttons fall back to the same surface colors, so only the
                    // selected choice stands out.
                    button.Triggers.Add(StateTrigger(statePath, "False",
                        ThemedSetter(TouchButton.BackgroundColorProperty, "LightSurfaceAlternateColor", "DarkSurfaceAlternateColor"),
                        ThemedSetter(IconButton.IconColorProperty, "LightOnSurfaceColor", "DarkOnSurfaceColor"),
                        ThemedSetter(LabelButton.LabelTextColorProperty, "LightOnSurfaceColor", "DarkOnSurfaceColor")));
                    // An empty VisualStateGroupList leaves the button with no visual states, so
                    // only the triggers above set its colors.
                    button.SetValue(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList());
                    return button;
                }

                var description = new Label { StyleClass = new List<string> { "HelpTextLabel" } };
                // Both paths go through Parent, so ShowDescription and Description are read from
                // the Parent of the binding context rather than from the context itself.
                description.SetBinding(VisualElement.IsVisibleProperty, new Binding("Parent.ShowDescription"));
                description.SetBinding(Label.TextProperty, new Binding("Parent.Description"));

                var choices = new StackLayout { Orientation = StackOrientation.Horizontal };
                // False is added first, so the unchecked button sits to the left of the checked
                // one; each button binds its own command, label and state flag.
                choices.Children.Add(ChoiceButton("FalseCommand", AppIcon.ActionCheckboxUnmarked, "FalseName", "IsFalse",
                    "LightErrorColor", "DarkErrorColor", "LightOnErrorColor", "DarkOnErrorColor"));
                choices.Children.Add(ChoiceButton("TrueCommand", AppIcon.ActionCheckboxChecked, "TrueName", "IsTrue",
                    "LightSuccessColor", "DarkSuccessColor", "LightOnSuccessColor", "DarkOnSuccessColor"));

                var layout = new StackLayout();
                layout.Children.Add(description);
                layout.Children.Add(choices);

                // The stacked label and buttons become the control's InputControl, and the control
                // itself is the object the template returns.
                inputControl.SetValue(TraitDataInputContentControl.InputControlProperty, layout);
                return inputControl;
            }
        }
    }
}
