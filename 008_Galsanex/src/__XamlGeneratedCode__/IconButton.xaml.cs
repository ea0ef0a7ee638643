/*
 * Fills a resource dictionary with converters and IconButton styles: an implicit default style
 * whose triggers tie visibility to the command, plus popup, tool and floating-action class styles,
 * each with its own visual states.
 */
using System;
using System.Collections.Generic;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Galsanex.Views.Controls;
namespace __XamlGeneratedCode__ {
    public partial class __Typec98ee1d6b52541e883b4a3d30b8298b2 : global::Xamarin.Forms.ResourceDictionary {
        
        // The icon buttons' styles and template, merged into App's resources as the other control themes are.
        public __Typec98ee1d6b52541e883b4a3d30b8298b2() {
            InitializeComponent();
        }
        
        /// <summary>
        /// When a resource loader or XAML file provider can supply the content, it is loaded at
        /// runtime instead and none of the resources below are added.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Xamarin.Forms.Build.Tasks.XamlG", "2.0.0.0")]
        private void InitializeComponent() {
            if (global::Xamarin.Forms.Internals.ResourceLoader.IsEnabled
                && global::Xamarin.Forms.Internals.ResourceLoader.CanProvideContentFor(new global::Xamarin.Forms.Internals.ResourceLoader.ResourceLoadingQuery{ AssemblyName = typeof(__Typec98ee1d6b52541e883b4a3d30b8298b2).Assembly.GetName(), ResourcePath = "Themes/IconButton.xaml", Instance = this})) {
                __InitComponentRuntime ();
                return;
            }
            if(Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider != null && Xamarin.Forms.Xaml.Internals.XamlLoader.XamlFileProvider(GetType())!=null)
            {
                __InitComponentRuntime();
                return;
            }

            Setter Set(BindableProperty property, object value) => new Setter { Property = property, Value = value };

            VisualState State(string name, params Setter[] setters) {
                var state = new VisualState { Name = name };
                foreach (var setter in setters)
                    state.Setters.Add(setter);
                return state;
            }

            var nullToFalseConverter = new global::Galsanex.Views.Converters.NullToFalseConverter();
            var anyTrueConverter = new VariableMultiValueConverter { ConditionType = MultiBindingCondition.Any };
            var allTrueConverter = new VariableMultiValueConverter { ConditionType = MultiBindingCondition.All };

            Add("NullOrEmptyConverter", new IsNullOrEmptyConverter());
            Add("DoubleToThicknessConverter", new global::Galsanex.Views.Converters.DoubleToThicknessConverter());
            Add("AnyTrueConverter", anyTrueConverter);
            Add("NotEqualConverter", new NotEqualConverter());
            Add("AllTrueConverter", allTrueConverter);
            Add("NullToFalseConverter", nullToFalseConverter);

            // Default icon button style
            var iconButtonStyle = new Style(typeof(IconButton));

            var hasCommandTrigger = new Trigger(typeof(IconButton)) { Property = TouchButton.VisibilityProperty, Value = "HasCommand" };
            hasCommandTrigger.Setters.Add(Set(TouchButton.IsVisibleProperty,
                new Binding("Command", converter: nullToFalseConverter, source: RelativeBindingSource.Self)));
            iconButtonStyle.Triggers.Add(hasCommandTrigger);

            var canExecuteTrigger = new Trigger(typeof(IconButton)) { Property = TouchButton.VisibilityProperty, Value = "HasCommandAndCanExecute" };
            var commandMultiBinding = new MultiBinding { Converter = allTrueConverter };
            commandMultiBinding.Bindings.Add(new Binding("Command", converter: nullToFalseConverter, source: RelativeBindingSource.Self));
            commandMultiBinding.Bindings.Add(new Binding("CanCommandExecute", source: RelativeBindingSource.Self));
            canExecuteTrigger.Setters.Add(Set(TouchButton.IsVisibleProperty, commandMultiBinding));
            iconButtonStyle.Triggers.Add(canExecuteTrigger);

            iconButtonStyle.Setters.Add(Set(TouchButton.ShowBorderProperty, false));
            iconButtonStyle.Setters.Add(Set(TouchButton.CornerRadiusProperty, 2d));
            iconButtonStyle.Setters.Add(Set(IconButton.IconPositionProperty, IconPosition.Left));
            iconButtonStyle.Setters.Add(Set(IconButton.IconSizeProperty, 24d));
            iconButtonStyle.Setters.Add(Set(TouchButton.PaddingProperty, new Thickness(12d)));
            iconButtonStyle.Setters.Add(Set(TouchButton.ContentHorizontalOptionsProperty, LayoutOptions.Center));
            iconButtonStyle.Setters.Add(Set(TouchButton.ContentVerticalOptionsProperty, LayoutOptions.Center));

            var showShadow = new OnPlatform<bool>();
            showShadow.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = false });
            showShadow.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = true });
            iconButtonStyle.Setters.Add(Set(TouchButton.ShowShadowProperty, showShadow));

            var iconButtonTemplate = new ControlTemplate();
            var templateSetter = new Setter { Property = TemplatedView.ControlTemplateProperty };
            var templateLoader = new IconButtonTemplate();
            templateLoader.parentValues = new object[] { iconButtonTemplate, templateSetter, iconButtonStyle, this };
            templateLoader.root = this;
            ((IDataTemplate)iconButtonTemplate).LoadTemplate = templateLoader.LoadDataTemplate;
            templateSetter.Value = iconButtonTemplate;
            iconButtonStyle.Setters.Add(templateSetter);

            var iconButtonStates = new VisualStateGroup { Name = "CommonStates" };
            iconButtonStates.States.Add(State("Normal",
                Set(VisualElement.OpacityProperty, 1d)));
            iconButtonStates.States.Add(State("Focused",
                Set(TouchButton.ShowBorderProperty, true),
                Set(TouchButton.BorderColorProperty, new DynamicResource("SecondaryColorLight")),
                Set(VisualElement.OpacityProperty, 1d)));
            iconButtonStates.States.Add(State("Selected",
                Set(TouchButton.BackgroundColorProperty, new DynamicResource("SecondaryColorLight")),
                Set(VisualElement.OpacityProperty, 1d)));
            iconButtonStates.States.Add(State("Disabled",
                Set(VisualElement.OpacityProperty, 0.35)));
            iconButtonStates.States.Add(State("Hovered",
                Set(global::Xamarin.CommunityToolkit.Effects.IconTintColorEffect.TintColorProperty, new DynamicResource("SecondaryColor")),
                Set(VisualElement.OpacityProperty, 1d)));
            iconButtonStates.States.Add(State("Pressed",
                Set(global::Xamarin.CommunityToolkit.Effects.IconTintColorEffect.TintColorProperty, new DynamicResource("SecondaryColor")),
                Set(VisualElement.OpacityProperty, 1d)));
            iconButtonStyle.Setters.Add(Set(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList { iconButtonStates }));
            Add(iconButtonStyle);

            // Popup buttons
            var popupButtonStyle = new Style(typeof(IconButton)) {
                Setters = {
                    Set(IconButton.IconSizeProperty, 24d),
                    Set(TouchButton.ShowBorderProperty, false),
                    Set(TouchButton.PaddingProperty, new Thickness(0d)),
                    Set(VisualElement.WidthRequestProperty, 48d),
                    Set(VisualElement.HeightRequestProperty, 48d),
                }
            };
            Add("PopupButtonStyle", popupButtonStyle);

            Add(new Style(typeof(IconButton)) { BasedOn = popupButtonStyle, Class = "PopupButton" });
            Add(new Style(typeof(IconButton)) {
                BasedOn = popupButtonStyle,
                Class = "PopupCloseButton",
                Setters = { Set(IconButton.IconProperty, global::Galsanex.Model.AppIcon.Close) }
            });
            Add(new Style(typeof(IconButton)) {
                BasedOn = popupButtonStyle,
                Class = "PopupOkButton",
                Setters = { Set(IconButton.IconProperty, global::Galsanex.Model.AppIcon.Check) }
            });
            Add(new Style(typeof(IconButton)) {
                BasedOn = popupButtonStyle,
                Class = "PopupBackButton",
                Setters = { Set(IconButton.IconProperty, global::Galsanex.Model.AppIcon.Back) }
            });

            // Tool button
            var toolButtonStyle = new Style(typeof(IconButton)) {
                Class = "ToolButton",
                Setters = {
                    Set(VisualElement.HeightRequestProperty, 40d),
                    Set(VisualElement.WidthRequestProperty, 40d),
                    Set(IconButton.IconSizeProperty, 20d),
                    Set(TouchButton.ShowBorderProperty, false),
                    Set(TouchButton.PaddingProperty, new Thickness(0d)),
                    Set(TouchButton.CornerRadiusProperty, 27.5),
                    Set(TouchButton.BackgroundColorProperty, Color.Transparent),
                    Set(global::Galsanex.Views.Interaction.AnimationRadiusProperty, 27),
                }
            };
            var toolButtonStates = new VisualStateGroup { Name = "CommonStates" };
            toolButtonStates.States.Add(State("Normal", Set(VisualElement.OpacityProperty, 1d)));
            toolButtonStates.States.Add(State("Focused", Set(VisualElement.OpacityProperty, 1d)));
            toolButtonStates.States.Add(State("Selected", Set(VisualElement.OpacityProperty, 1d)));
            toolButtonStates.States.Add(State("Disabled", Set(VisualElement.OpacityProperty, 0.35)));
            toolButtonStates.States.Add(State("Hovered", Set(VisualElement.OpacityProperty, 1d)));
            toolButtonStates.States.Add(State("Pressed", Set(VisualElement.OpacityProperty, 1d)));
            toolButtonStyle.Setters.Add(Set(VisualStateManager.VisualStateGroupsProperty, new VisualStateGroupList { toolButtonStates }));
            Add(toolButtonStyle);

            // Floating action button
            var floatingActionButtonStyle = new Style(typeof(IconButton)) {
                Class = "FloatingActionButton",
                Setters = {
                    Set(VisualElement.HeightRequestProperty, 54d),
                    Set(VisualElement.WidthRequestProperty, 54d),
                    Set(View.HorizontalOptionsProperty, LayoutOptions.Center),
                    Set(View.VerticalOptionsProperty, LayoutOptions.Center),
                    Set(IconButton.IconSizeProperty, 24d),
                    Set(IconButton.IconColorProperty, new DynamicResource("IconColorOnSecondary")),
                    Set(LabelButton.LabelTextColorProperty, new DynamicResource("OnSecondaryColor")),
                    Set(TouchButton.ShowBorderProperty, false),
                    Set(TouchButton.PaddingProperty, new Thickness(0d)),
                    Set(View.MarginProperty, new Thickness(0d, 0d, 20d, 44d)),
                    Set(TouchButton.BackgroundColorProperty, new DynamicResource("SecondaryColor")),
                    Set(TouchButton.CornerRadiusProperty, 27.5),
                    Set(TouchButton.ShowShadowProperty, false),
                    Set(global::Galsanex.Views.Interaction.AnimationRadiusProperty, 27),
                    Set(global::Xamarin.Forms.PlatformConfiguration.AndroidSpecific.VisualElement.ElevationProperty, (float?)3f),
                }
            };

            var floatingStates = new VisualStateGroup { Name = "CommonStates" };
            floatingStates.States.Add(State("Normal", Set(VisualElement.OpacityProperty, 1d)));
            floatingStates.States.Add(State("Focused", Set(VisualElement.OpacityProperty, 1d)));
            floatingStates.States.Add(State("Selected", Set(VisualElement.OpacityProperty, 1d)));
            floatingStates.States.Add(State("Disabled", Set(VisualElement.OpacityProperty, 0.35)));
            floatingStates.States.Add(State("Hovered",
                Set(VisualElement.ScaleProperty, 1.15),
                Set(VisualElement.OpacityProperty, 1d)));
            floatingStates.States.Add(State("Pressed",
                Set(VisualElement.ScaleProperty, 0.85),
                Set(VisualElement.OpacityProperty, 1d)));

            var orientationStates = new VisualStateGroup { Name = "Orientation" };

            var portraitBounds = new OnPlatform<Rectangle>();
            portraitBounds.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = new Rectangle(.9125, .9125, 54, 54) });
            portraitBounds.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = new Rectangle(.925, .925, 54, 54) });
            var portraitState = State("Portrait", Set(AbsoluteLayout.LayoutBoundsProperty, portraitBounds));
            portraitState.StateTriggers.Add(new OrientationStateTrigger { Orientation = DeviceOrientation.Portrait });
            orientationStates.States.Add(portraitState);

            var landscapeBounds = new OnPlatform<Rectangle>();
            landscapeBounds.Platforms.Add(new On { Platform = new List<string> { "iOS" }, Value = new Rectangle(.9125, .9125, 54, 54) });
            landscapeBounds.Platforms.Add(new On { Platform = new List<string> { "Android" }, Value = new Rectangle(.975, .9125, 54, 54) });
            var landscapeState = State("Landscape", Set(AbsoluteLayout.LayoutBoundsProperty, landscapeBounds));
            landscapeState.StateTriggers.Add(new OrientationStateTrigger { Orientation = DeviceOrientation.Landscape });
            orientationStates.States.Add(landscapeState);

            floatingActionButtonStyle.Setters.Add(Set(VisualStateManager.VisualStateGroupsProperty,
                new VisualStateGroupList { floatingStates, orientationStates }));
            Add(floatingActionButtonStyle);
        }
    }
}
