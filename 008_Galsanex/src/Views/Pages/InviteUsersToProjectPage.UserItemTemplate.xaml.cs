/*
 * Builds, in code, the item template for a list of users that can be invited. Each item is a
 * framed card with an icon, a display name and an email, bound to an item object that exposes
 * User, IsSelected and SelectCommand. Tapping the frame runs SelectCommand, and a visual state
 * group driven by IsSelected switches the frame's colors and iOS shadow. Colors come from
 * application resources. Light and dark pairs are wrapped in theme bindings through a small
 * provider that gives the markup extension the target it expects.
 */
using System;
using System.ComponentModel;
using Rg.Plugins.Popup.Pages;
using Galsanex.Model;
using Galsanex.Views.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using iOSSpecific = Xamarin.Forms.PlatformConfiguration.iOSSpecific;

namespace Galsanex.Views.Pages {
    public partial class InviteUsersToProjectPage : PopupPage {
        static DataTemplate CreateUserItemTemplate ()
        {
            // The lambda runs for each realized item, so every item gets its own frame, states and
            // setters.
            return new DataTemplate (() => {
                var grid = new Grid ();

                var frame = new Frame {
                    Padding = new Thickness (12),
                    CornerRadius = 6f,
                    HasShadow = Device.RuntimePlatform == Device.Android,
                    Margin = new Thickness (2, 6),
                };
                frame.SetBinding (Interaction.TappedCommandProperty, "SelectCommand");
                // "." binds the parameter to the item's binding context itself, so the command
                // receives the whole item object.
                frame.SetBinding (Interaction.TappedCommandParameterProperty, ".");

                var selected = new VisualState { Name = "Selected" };
                // With the values "True" and "False", the two triggers split a boolean IsSelected
                // so that exactly one state matches at a time.
                var selectedTrigger = new CompareStateTrigger { Value = "True" };
                selectedTrigger.SetBinding (CompareStateTrigger.PropertyProperty, "IsSelected");
                selected.StateTriggers.Add (selectedTrigger);
                selected.Setters.Add (ThemeSetter (VisualElement.BackgroundColorProperty, "LightSurfaceSecondaryColor", "DarkSurfaceSecondaryColor"));
                selected.Setters.Add (new Setter { Property = Frame.BorderColorProperty, Value = Resource ("SecondaryColor") });
                // The iOS shadow settings match in both states except for color, so on iOS
                // selection shows as a shadow tinted with the secondary color. Android uses only
                // the HasShadow flag set above.
                selected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.IsShadowEnabledProperty, Value = true });
                selected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowColorProperty, Value = Resource ("SecondaryColor") });
                selected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowOpacityProperty, Value = 0.4 });
                selected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowRadiusProperty, Value = 2d });

                var unselected = new VisualState { Name = "Unselected" };
                var unselectedTrigger = new CompareStateTrigger { Value = "False" };
                unselectedTrigger.SetBinding (CompareStateTrigger.PropertyProperty, "IsSelected");
                unselected.StateTriggers.Add (unselectedTrigger);
                unselected.Setters.Add (ThemeSetter (VisualElement.BackgroundColorProperty, "LightSurfaceColor", "DarkSurfaceColor"));
                unselected.Setters.Add (ThemeSetter (Frame.BorderColorProperty, "LightSurfaceAlternateColor", "DarkSurfaceAlternateColor"));
                unselected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.IsShadowEnabledProperty, Value = true });
                unselected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowColorProperty, Value = Color.Black });
                unselected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowOpacityProperty, Value = 0.4 });
                unselected.Setters.Add (new Setter { Property = iOSSpecific.VisualElement.ShadowRadiusProperty, Value = 2d });

                var stateGroup = new VisualStateGroup ();
                stateGroup.States.Add (selected);
                stateGroup.States.Add (unselected);
                var stateGroups = new VisualStateGroupList ();
                stateGroups.Add (stateGroup);
                // This is the code form of setting VisualStateManager.VisualStateGroups on the
                // frame in XAML.
                frame.SetValue (VisualStateManager.VisualStateGroupsProperty, stateGroups);

                var content = new StackLayout {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    Spacing = 2,
                };
                content.Effects.Add (new TouchEffectWorkaround { CascadeWorkaround = true });

                var details = new StackLayout ();

                var nameRow = new StackLayout {
                    Orientation = StackOrientation.Horizontal,
                    Spacing = 0,
                };

                var icon = new AppIconView {
                    Margin = new Thickness (2, 0),
                    HeightRequest = 16,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 16,
                };
                icon.SetValue (AppIconView.IconProperty, AppIcon.User);
                icon.SetValue (AppIconView.IconColorProperty, Color.LightGray);
                nameRow.Children.Add (icon);

                var nameLabel = new Label { VerticalOptions = LayoutOptions.Center };
                nameLabel.SetBinding (Label.TextProperty, "User.DisplayName");
                nameRow.Children.Add (nameLabel);

                details.Children.Add (nameRow);

                // The 20 left margin equals the 16 icon width plus its 2 and 2 side margins, so
                // the email lines up under the name text.
                var emailLabel = new Label {
                    Margin = new Thickness (20, 0, 0, 0),
                    VerticalOptions = LayoutOptions.Center,
                };
                emailLabel.SetBinding (Label.TextProperty, "User.Email");
                details.Children.Add (emailLabel);

                content.Children.Add (details);
                frame.Content = content;
                grid.Children.Add (frame);
                return grid;
            });
        }

        /// <summary>
        /// Each lookup happens when an item is built, so every key must already be in the
        /// application resources by then. A key added later is not picked up by existing setters.
        /// </summary>
        static object Resource (string key)
        {
            return Application.Current.Resources [key];
        }

        static Setter ThemeSetter (BindableProperty property, string lightKey, string darkKey)
        {
            var setter = new Setter { Property = property };
            var theme = new AppThemeBindingExtension {
                Light = Resource (lightKey),
                Dark = Resource (darkKey),
            };
            // ProvideValue receives the setter and its Value property as its target, and returns a
            // binding rather than a fixed color. That binding resolves to the light or dark
            // resource value according to the app theme.
            setter.Value = ((IMarkupExtension<BindingBase>) theme).ProvideValue (new SetterValueTarget (setter));
            return setter;
        }

        /// <summary>
        /// Answers only requests for IProvideValueTarget and returns null for any other service
        /// type.
        /// </summary>
        sealed class SetterValueTarget : IServiceProvider, IProvideValueTarget {
            readonly Setter setter;

            public SetterValueTarget (Setter setter)
            {
                this.setter = setter;
            }

            public object TargetObject => setter;

            /// <summary>
            /// Gives the reflected Setter.Value property, identifying the exact member the theme
            /// binding will fill.
            /// </summary>
            public object TargetProperty => typeof (Setter).GetProperty (nameof (Setter.Value));

            public object GetService (Type serviceType)
            {
                return serviceType == typeof (IProvideValueTarget) ? this : null;
            }
        }
    }
}
