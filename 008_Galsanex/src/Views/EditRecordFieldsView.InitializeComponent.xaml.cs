/*
 * Builds EditRecordFieldsView in code. It first fills Resources with converters, styles, the
 * top-buttons control template and two template selectors. It then lays out a two-row grid: the
 * tab bar goes in the first row, and the selected tab and the scrolling field list share the
 * second. Each template class gets a parentValues chain (template, owner, view), and LoadTemplate
 * points at its LoadDataTemplate, so subtrees are built only when a template is used. MainScroll
 * and FieldsLayout are stored only after the whole tree exists.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Galsanex.Views.Effects;
using Galsanex.Views.Pages;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.CommunityToolkit.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Xaml.Internals;

namespace Galsanex.Views
{
    public partial class EditRecordFieldsView : ContentView
    {
        private void InitializeComponent()
        {
            Resources.Add("ContrastColorConverter", new ContrastColorConverter());
            Resources.Add("AlternateContrastConverter", new ContrastColorConverter { ContrastColor = ContrastColor.Alternate });
            Resources.Add("FileExtensionToAppIconConverter", new FileExtensionToAppIconConverter());
            Resources.Add("AllTrueConverter", new VariableMultiValueConverter { ConditionType = MultiBindingCondition.All });
            Resources.Add("InvertedBoolConverter", new InvertedBoolConverter());
            Resources.Add("InverseBool", new InvertedBoolConverter());
            Resources.Add("TabBarHeight", new TabBarHeightConverter());

            var helpTextLabelStyle = new Style(typeof(Label)) { Class = "HelpTextLabel" };
            helpTextLabelStyle.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = 12d });
            helpTextLabelStyle.Setters.Add(new Setter { Property = Label.FontAttributesProperty, Value = FontAttributes.Italic });
            helpTextLabelStyle.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = ThemeResource("LightOnSurfaceAlternateColor", "DarkOnSurfaceAlternateColor") });
            helpTextLabelStyle.Setters.Add(new Setter { Property = Label.LineBreakModeProperty, Value = LineBreakMode.WordWrap });
            Resources.Add(helpTextLabelStyle);

            var iconButtonStyle = new Style(typeof(IconButton));
            iconButtonStyle.BasedOn = (Style)ProvideValue(new ImplicitResourceExtension { KeyOrType = typeof(IconButton) }, typeof(Style).GetRuntimeProperty(nameof(Style.BasedOn)), iconButtonStyle, this);
            iconButtonStyle.Setters.Add(new Setter { Property = TouchButton.BackgroundColorProperty, Value = ThemeResource("LightSurfaceAlternateColor", "DarkSurfaceAlternateColor") });
            iconButtonStyle.Setters.Add(new Setter { Property = LabelButton.LabelTextColorProperty, Value = ThemeResource("LightOnSurfaceColor", "DarkOnSurfaceColor") });
            iconButtonStyle.Setters.Add(new Setter { Property = TouchButton.BorderColorProperty, Value = ThemeResource("LightSurfaceAlternateColor", "DarkSurfaceAlternateColor") });
            iconButtonStyle.Setters.Add(new Setter { Property = IconButton.IconColorProperty, Value = ThemeResource("LightIconOnSurfaceColor", "DarkIconOnSurfaceColor") });
            Resources.Add(iconButtonStyle);

            var topButtons = new ControlTemplate();
            ((IDataTemplate)topButtons).LoadTemplate = new TopButtonsTemplate { parentValues = new object[] { topButtons, this }, root = this }.LoadDataTemplate;
            Resources.Add("TopButtons", topButtons);

            var circularTraitButtonStyle = new Style(typeof(LabelButton));
            var cornerRadiusSetter = new Setter { Property = TouchButton.CornerRadiusProperty };
            cornerRadiusSetter.Value = ProvideValue(new OnPlatformExtension { Android = "20", iOS = "16" }, typeof(Setter).GetRuntimeProperty(nameof(Setter.Value)), cornerRadiusSetter, circularTraitButtonStyle, this);
            circularTraitButtonStyle.Setters.Add(cornerRadiusSetter);
            circularTraitButtonStyle.Setters.Add(new Setter { Property = View.MarginProperty, Value = new Thickness(2) });
            circularTraitButtonStyle.Setters.Add(new Setter { Property = TouchButton.PaddingProperty, Value = new Thickness(16, 6) });
            circularTraitButtonStyle.Setters.Add(new Setter { Property = VisualElement.HeightRequestProperty, Value = 30d });
            circularTraitButtonStyle.Setters.Add(new Setter { Property = TouchButton.BackgroundColorProperty, Value = ThemeResource("LightSurfaceAlternateColor", "DarkSurfaceAlternateColor") });
            circularTraitButtonStyle.Setters.Add(new Setter { Property = TouchButton.BorderColorProperty, Value = ThemeResource("LightSurfaceAlternateColor", "DarkSurfaceAlternateColor") });
            Resources.Add("CircularTraitButton", circularTraitButtonStyle);

            var fieldTemplateSelector = new FieldTemplateSelector();

            fieldTemplateSelector.DefaultTemplate = CreateDefaultFieldTemplate();

            fieldTemplateSelector.AttachmentTemplate = CreateAttachmentArrayEditorTemplate();

            var textTemplate = new DataTemplate();
            ((IDataTemplate)textTemplate).LoadTemplate = new StringEditorTemplate { parentValues = new object[] { textTemplate, fieldTemplateSelector, this }, root = this }.LoadDataTemplate;
            fieldTemplateSelector.TextTemplate = textTemplate;

            var editorTemplate = new DataTemplate();
            ((IDataTemplate)editorTemplate).LoadTemplate = new StringEditorTemplate { parentValues = new object[] { editorTemplate, fieldTemplateSelector, this }, root = this }.LoadDataTemplate;
            fieldTemplateSelector.EditorTemplate = editorTemplate;

            var boolTemplate = new DataTemplate();
            ((IDataTemplate)boolTemplate).LoadTemplate = new BoolEditorTemplate { parentValues = new object[] { boolTemplate, fieldTemplateSelector, this }, root = this }.LoadDataTemplate;
            fieldTemplateSelector.BoolTemplate = boolTemplate;

            var dateTimeTemplate = new DataTemplate();
            ((IDataTemplate)dateTimeTemplate).LoadTemplate = new DateTimeEditorTemplate { parentValues = new object[] { dateTimeTemplate, fieldTemplateSelector, this }, root = this }.LoadDataTemplate;
            fieldTemplateSelector.DateTimeTemplate = dateTimeTemplate;

            fieldTemplateSelector.DateRangeTemplate = new DataTemplate(CreateDateRangeInputControl);

            fieldTemplateSelector.RelationshipTemplate = CreateLinkTraitDataEditorTemplate();

            fieldTemplateSelector.DecimalTemplate = CreateDecimalFieldTemplate();

            fieldTemplateSelector.SelectListTemplate = CreateSelectListFieldTemplate();

            fieldTemplateSelector.GeoPointTemplate = CreateGeoPointFieldTemplate();

            // Number, list, rating, pick-list, date-only, line, area and multi-geometry editors have
            // no template in this tree: FieldTemplateSelector shows them through DefaultTemplate.
            Resources.Add("FieldTemplateSelector", fieldTemplateSelector);

            var tabTemplateSelector = new EditRecordTabTemplateSelector();

            tabTemplateSelector.FieldDataTemplate = new DataTemplate(typeof(EditRecordFieldsView));

            var relatedTableTemplate = new DataTemplate();
            ((IDataTemplate)relatedTableTemplate).LoadTemplate = new RelatedTableTemplate().LoadDataTemplate;
            tabTemplateSelector.RelatedTableTemplate = relatedTableTemplate;

            Resources.Add("SelectedTabTemplate", tabTemplateSelector);

            var rootGrid = new Grid { RowSpacing = 0 };
            var tabBarRow = new RowDefinition();
            tabBarRow.SetBinding(RowDefinition.HeightProperty, new Binding("ShowTabBar", converter: (IValueConverter)FindResource("TabBarHeight")));
            rootGrid.RowDefinitions.Add(tabBarRow);
            rootGrid.RowDefinitions.Add(new RowDefinition());

            var tabBarFrame = new Frame { Padding = 0 };
            tabBarFrame.SetBinding(VisualElement.BackgroundColorProperty, new Binding("Color"));
            tabBarFrame.VerticalOptions = LayoutOptions.CenterAndExpand;
            tabBarFrame.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowTabBar"));
            tabBarFrame.Margin = 0;
            tabBarFrame.HasShadow = false;
            tabBarFrame.CornerRadius = 0;

            var tabsScroll = new ScrollView
            {
                Orientation = ScrollOrientation.Horizontal,
                Padding = new Thickness(12, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
                VerticalScrollBarVisibility = ScrollBarVisibility.Never
            };

            var tabsLayout = new StackLayout();
            tabsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Tabs"));
            tabsLayout.Orientation = StackOrientation.Horizontal;
            tabsLayout.VerticalOptions = LayoutOptions.Center;

            var tabTemplate = new DataTemplate();
            ((IDataTemplate)tabTemplate).LoadTemplate = new TabHeaderTemplate { parentValues = new object[] { tabTemplate, tabsLayout, tabsScroll, tabBarFrame, rootGrid, this }, root = this }.LoadDataTemplate;
            BindableLayout.SetItemTemplate(tabsLayout, tabTemplate);

            tabsScroll.Content = tabsLayout;
            tabBarFrame.Content = tabsScroll;
            rootGrid.Children.Add(tabBarFrame);

            var contentGrid = new Grid { VerticalOptions = LayoutOptions.FillAndExpand };
            Grid.SetRow(contentGrid, 1);

            var selectedTabView = new DataTemplateView();
            selectedTabView.SetBinding(DataTemplateView.ContentSourceProperty, new Binding("CurrentSubsectionTab"));
            selectedTabView.ContentTemplate = (DataTemplate)FindResource("SelectedTabTemplate");
            contentGrid.Children.Add(selectedTabView);

            var mainScroll = new ScrollView();
            Grid.SetRow(mainScroll, 0);
            mainScroll.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsMainSelected"));
            mainScroll.SetBinding(VisualElement.BackgroundColorProperty, ThemeResource("LightSurfaceAlternateColor", "DarkSurfaceAlternateColor"));

            var mainLayout = new StackLayout { Padding = new Thickness(0, 0, 0, 90), Spacing = 0 };
            mainLayout.SetValue(PositionAwareSafeAreaEffect.SafeAreaProperty, new SafeAreaTypeConverter().ConvertFromInvariantString("True,False"));

            var contextRecordGrid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            contextRecordGrid.SetBinding(VisualElement.IsVisibleProperty, new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("AllTrueConverter"),
                Bindings =
                {
                    new Binding("HasContextRecord"),
                    new Binding("PresentAsSubsection", converter: (IValueConverter)FindResource("InverseBool"))
                }
            });

            var contextRecordTapBehavior = new InteractionBehavior();
            contextRecordTapBehavior.SetBinding(InteractionBehavior.TappedCommandProperty, new Binding("ShowContextRecordCommand"));
            contextRecordGrid.Behaviors.Add(contextRecordTapBehavior);

            var contextRecordButton = new IconButton();
            contextRecordButton.SetValue(TouchButton.PaddingProperty, new Thickness(16, 8));
            contextRecordButton.SetBinding(TouchButton.CommandProperty, new Binding("ShowContextRecordCommand"));
            contextRecordButton.SetValue(View.HorizontalOptionsProperty, LayoutOptions.Start);
            contextRecordButton.SetBinding(IconButton.IconProperty, new Binding("ContextRecord.Icon"));
            contextRecordButton.SetBinding(IconButton.IconColorProperty, new Binding("ContextRecord.Color"));
            contextRecordButton.SetValue(IconButton.IconSizeProperty, 14d);
            contextRecordButton.SetValue(LabelButton.LabelFontSizeProperty, Device.GetNamedSize(NamedSize.Small, typeof(IconButton)));
            contextRecordButton.SetBinding(LabelButton.LabelTextProperty, new Binding("ContextCaption"));
            contextRecordButton.SetValue(TouchButton.ShowBorderProperty, false);
            contextRecordGrid.Children.Add(contextRecordButton);
            mainLayout.Children.Add(contextRecordGrid);

            var topButtonsView = new ContentView { ControlTemplate = (ControlTemplate)FindResource("TopButtons") };
            topButtonsView.SetBinding(VisualElement.IsVisibleProperty, new Binding("PresentAsSubsection", converter: (IValueConverter)FindResource("InverseBool")));
            mainLayout.Children.Add(topButtonsView);

            var fieldsLayout = new StackLayout { Margin = new Thickness(6, 0) };
            fieldsLayout.SetValue(BindableLayout.ItemTemplateSelectorProperty, FindResource("FieldTemplateSelector"));
            fieldsLayout.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("DisplayedFormFields"));
            mainLayout.Children.Add(fieldsLayout);

            mainScroll.Content = mainLayout;
            contentGrid.Children.Add(mainScroll);
            rootGrid.Children.Add(contentGrid);

            MainScroll = mainScroll;
            FieldsLayout = fieldsLayout;

            Content = rootGrid;
        }

        /// <summary>
        /// Looks in this view's resources first, then the application's. A key missing from both
        /// throws, so every resource must be added before anything that looks it up.
        /// </summary>
        private object FindResource(string key)
        {
            if (Resources.TryGetValue(key, out var value))
                return value;
            // For example, "TabBarHeight" is answered by this view's Resources.
            // "LightSurfaceAlternateColor" is never added here, so it must come from the
            // application or the lookup throws.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }

        private BindingBase ThemeResource(string lightKey, string darkKey)
        {
            // Both keys are resolved once, when the binding is built.
            var themeBinding = new AppThemeBindingExtension { Light = FindResource(lightKey), Dark = FindResource(darkKey) };
            // The extension needs a target property to convert for: every theme resource here is a colour.
            return (BindingBase)ProvideValue(themeBinding, null, new Setter { Property = VisualElement.BackgroundColorProperty });
        }

        /// <summary>
        /// Builds the minimal service provider a markup extension needs outside a XAML parse: the
        /// value target and its parent chain, outermost last. The name scope is null, so extensions
        /// that resolve names cannot be used here.
        /// </summary>
        private object ProvideValue(IMarkupExtension extension, object targetProperty, params object[] targetAndParents)
        {
            var serviceProvider = new XamlServiceProvider();
            serviceProvider.Add(typeof(IProvideValueTarget), new SimpleValueTargetProvider(targetAndParents, targetProperty, null));
            // For the corner-radius setter, the chain passed is setter, style, view. The extension
            // therefore sees the setter as its immediate target.
            return extension.ProvideValue(serviceProvider);
        }
    }
}
