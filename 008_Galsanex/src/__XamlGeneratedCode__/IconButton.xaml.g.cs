namespace __XamlGeneratedCode__ {
    using Xamarin.CommunityToolkit.UI.Views;
    using Xamarin.Forms;
    using Xamarin.Forms.Internals;
    using Galsanex.Views;
    using Galsanex.Views.Effects;
    
    
    public partial class __Typec98ee1d6b52541e883b4a3d30b8298b2 : Xamarin.Forms.ResourceDictionary {
        
        private void __InitComponentRuntime() {
            global::Xamarin.Forms.Xaml.Extensions.LoadFromXaml(this, typeof(__Typec98ee1d6b52541e883b4a3d30b8298b2));
        }

        private sealed partial class IconButtonTemplate {
            
            internal object[] parentValues;

            internal object root;

            internal object LoadDataTemplate() {
                var icon = new AppIconView();
                var label = new Label();
                var dock = new DockLayout();
                var root = new Frame();

                INameScope nameScope = new NameScope();
                NameScope.SetNameScope(root, nameScope);
                nameScope.RegisterName("PART_Root", root);
                if (root.StyleId == null) {
                    root.StyleId = "PART_Root";
                }
                nameScope.RegisterName("Icon", icon);
                if (icon.StyleId == null) {
                    icon.StyleId = "Icon";
                }
                nameScope.RegisterName("Label", label);
                if (label.StyleId == null) {
                    label.StyleId = "Label";
                }

                root.Margin = new Thickness(0d);
                root.Padding = new Thickness(0d);
                root.SetBinding(VisualElement.BackgroundColorProperty, TemplateBinding("BackgroundColor"));
                root.SetBinding(Frame.BorderColorProperty, TemplateBinding("BorderColor"));
                root.SetBinding(Frame.CornerRadiusProperty, TemplateBinding("CornerRadius"));
                root.SetBinding(Frame.HasShadowProperty, TemplateBinding("ShowShadow"));
                root.SetBinding(VisualElement.HeightRequestProperty, TemplateBinding("HeightRequest"));
                root.SetBinding(View.HorizontalOptionsProperty, TemplateBinding("HorizontalOptions"));
                root.IsClippedToBounds = true;
                root.SetBinding(VisualElement.MinimumHeightRequestProperty, TemplateBinding("MinimumHeightRequest"));
                root.SetBinding(VisualElement.MinimumWidthRequestProperty, TemplateBinding("MinimumWidthRequest"));
                root.SetBinding(View.VerticalOptionsProperty, TemplateBinding("VerticalOptions"));
                root.SetBinding(VisualElement.WidthRequestProperty, TemplateBinding("WidthRequest"));

                var noBorderTrigger = new DataTrigger(typeof(Frame)) {
                    Binding = TemplateBinding("ShowBorder"),
                    Value = "False"
                };
                noBorderTrigger.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = Color.Transparent });
                root.Triggers.Add(noBorderTrigger);

                var borderTrigger = new DataTrigger(typeof(Frame)) {
                    Binding = TemplateBinding("ShowBorder"),
                    Value = "True"
                };
                borderTrigger.Setters.Add(new Setter { Property = Frame.BorderColorProperty, Value = TemplateBinding("BorderColor") });
                root.Triggers.Add(borderTrigger);

                dock.SetBinding(View.MarginProperty, TemplateBinding("Padding"));
                dock.SetBinding(View.HorizontalOptionsProperty, TemplateBinding("ContentHorizontalOptions"));
                dock.SetBinding(VisualElement.MinimumHeightRequestProperty, TemplateBinding("MinimumHeightRequest"));
                dock.SetBinding(VisualElement.MinimumWidthRequestProperty, TemplateBinding("MinimumWidthRequest"));
                dock.SetBinding(View.VerticalOptionsProperty, TemplateBinding("ContentVerticalOptions"));
                dock.Effects.Add(new TouchEffectWorkaround());

                var labelOnlyTrigger = new DataTrigger(typeof(DockLayout)) {
                    Binding = TemplateBinding("DisplayMode"),
                    Value = "LabelOnly"
                };
                labelOnlyTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = VisualElement.IsVisibleProperty, Value = false });
                labelOnlyTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = VisualElement.WidthRequestProperty, Value = 0d });
                labelOnlyTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = VisualElement.HeightRequestProperty, Value = 0d });
                dock.Triggers.Add(labelOnlyTrigger);

                var iconOnlyTrigger = new DataTrigger(typeof(DockLayout)) {
                    Binding = TemplateBinding("DisplayMode"),
                    Value = "IconOnly"
                };
                iconOnlyTrigger.Setters.Add(new Setter { TargetName = "Label", Property = VisualElement.IsVisibleProperty, Value = false });
                iconOnlyTrigger.Setters.Add(new Setter { TargetName = "Label", Property = VisualElement.WidthRequestProperty, Value = 0d });
                iconOnlyTrigger.Setters.Add(new Setter { TargetName = "Label", Property = VisualElement.HeightRequestProperty, Value = 0d });
                dock.Triggers.Add(iconOnlyTrigger);

                var iconTopTrigger = IconPositionTrigger("Top");
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Label", Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Label", Property = DockLayout.DockProperty, Value = Dock.Bottom });
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Label", Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = DockLayout.DockProperty, Value = Dock.Top });
                iconTopTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.MarginProperty, Value = new Thickness(0d, 0d, 0d, 2d) });
                dock.Triggers.Add(iconTopTrigger);

                var iconBottomTrigger = IconPositionTrigger("Bottom");
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Label", Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Label", Property = DockLayout.DockProperty, Value = Dock.Top });
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Label", Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Center });
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.HorizontalOptionsProperty, Value = LayoutOptions.Center });
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = DockLayout.DockProperty, Value = Dock.Bottom });
                iconBottomTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.MarginProperty, Value = new Thickness(0d, 2d, 0d, 0d) });
                dock.Triggers.Add(iconBottomTrigger);

                var iconLeftTrigger = IconPositionTrigger("Left");
                iconLeftTrigger.Setters.Add(new Setter { TargetName = "Label", Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
                iconLeftTrigger.Setters.Add(new Setter { TargetName = "Label", Property = DockLayout.DockProperty, Value = Dock.Right });
                iconLeftTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
                iconLeftTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = DockLayout.DockProperty, Value = Dock.Left });
                iconLeftTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.MarginProperty, Value = new Thickness(0d, 0d, 8d, 0d) });
                dock.Triggers.Add(iconLeftTrigger);

                var iconRightTrigger = IconPositionTrigger("Right");
                iconRightTrigger.Setters.Add(new Setter { TargetName = "Label", Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
                iconRightTrigger.Setters.Add(new Setter { TargetName = "Label", Property = DockLayout.DockProperty, Value = Dock.Left });
                iconRightTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.VerticalOptionsProperty, Value = LayoutOptions.Center });
                iconRightTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = DockLayout.DockProperty, Value = Dock.Right });
                iconRightTrigger.Setters.Add(new Setter { TargetName = "Icon", Property = View.MarginProperty, Value = new Thickness(8d, 0d, 0d, 0d) });
                dock.Triggers.Add(iconRightTrigger);

                icon.SetBinding(VisualElement.HeightRequestProperty, TemplateBinding("IconSize"));
                icon.SetBinding(AppIconView.IconProperty, TemplateBinding("Icon"));
                icon.SetBinding(AppIconView.IconColorProperty, TemplateBinding("IconColor"));
                icon.SetBinding(AppIconView.IconSizeProperty, TemplateBinding("IconSize"));
                icon.SetBinding(VisualElement.WidthRequestProperty, TemplateBinding("IconSize"));
                dock.Children.Add(icon);

                label.SetBinding(Label.HorizontalTextAlignmentProperty, TemplateBinding("LabelHorizontalTextAlignment"));
                label.SetBinding(Label.FontAttributesProperty, TemplateBinding("LabelFontAttributes"));
                label.SetBinding(Label.FontFamilyProperty, TemplateBinding("LabelFontFamily"));
                label.SetBinding(Label.FontSizeProperty, TemplateBinding("LabelFontSize"));
                label.SetBinding(Label.FormattedTextProperty, TemplateBinding("LabelFormattedText"));
                label.SetBinding(Label.TextProperty, TemplateBinding("LabelText"));
                label.SetBinding(Label.TextColorProperty, TemplateBinding("LabelTextColor"));
                label.SetBinding(Label.LineBreakModeProperty, TemplateBinding("LabelLineBreakMode"));
                dock.Children.Add(label);

                root.Content = dock;
                return root;
            }

            private static MultiTrigger IconPositionTrigger(string position) {
                var trigger = new MultiTrigger(typeof(DockLayout));
                trigger.Conditions.Add(new BindingCondition { Binding = TemplateBinding("DisplayMode"), Value = "IconAndLabel" });
                trigger.Conditions.Add(new BindingCondition { Binding = TemplateBinding("IconPosition"), Value = position });
                return trigger;
            }

            private static BindingBase TemplateBinding(string path) {
                return new Binding(path, source: RelativeBindingSource.TemplatedParent);
            }
        }
    }
}
