/*
 * Builds the record-type creation popup in code, binding its name entries, pick lists and
 * expandable style section by property path to the page's binding context.
 */
using Rg.Plugins.Popup.Pages;
using System.Collections.Generic;
using System;
using Galsanex.Storage.Model;
using Rg.Plugins.Popup.Enums;
using Xamarin.CommunityToolkit.UI.Views;
using Galsanex.Views.Controls;
using Galsanex.Views.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Galsanex.ViewModel.RecordTypeDesign.RecordTypeCreationWizardViewModel;
using Galsanex.ViewModel;
using Galsanex.Model;

namespace Galsanex.Views.Pages
{
    public partial class RecordTypeCreationWizardPage : PopupPage
    {
        /// <summary>
        /// Converters are added to Resources first because the opacity binding later reads
        /// NormalizedPercentageConverter from them.
        /// </summary>
        private void InitializeComponent()
        {
            Resources.Add("NormalizedPercentageConverter", new NormalizedPercentageConverter { RoundDigits = 0 });
            Resources.Add("ScreenGeometryStrokeDashArrayConverter", new ScreenGeometryStrokeDashArrayConverter());

            var popupView = new PopupView();
            popupView.SetValue(Element.AutomationIdProperty, "FormTypeCreationView");
            popupView.SetBinding(PopupView.CloseCommandProperty, "CloseCommand");
            popupView.SetBinding(PopupView.TitleContentProperty, "HeaderText");
            popupView.SetBinding(PopupView.OkCommandProperty, "SelectOkCommand");
            popupView.SetValue(PopupView.OkVisibilityProperty, ButtonVisibility.HasCommandAndCanExecute);
            popupView.SetValue(View.HorizontalOptionsProperty, LayoutOptions.FillAndExpand);
            popupView.SetValue(View.MarginProperty, new Thickness(12));
            popupView.SetValue(PopupView.ContentPaddingProperty, new Thickness(0));
            popupView.SetValue(VisualElement.WidthRequestProperty, 540d);

            var scrollView = new ScrollView { Padding = new Thickness(30) };
            var mainLayout = new StackLayout();

            var groupNameEntry = new EntryView();
            groupNameEntry.SetValue(Element.AutomationIdProperty, "GroupNameEntry");
            groupNameEntry.SetValue(EntryView.PlaceholderProperty, "Group Name");
            groupNameEntry.SetBinding(EntryView.TextProperty, "GroupName");
            groupNameEntry.SetBinding(VisualElement.IsVisibleProperty, "ShowGroupName");
            mainLayout.Children.Add(groupNameEntry);

            var recordTypeNameEntry = new EntryView();
            recordTypeNameEntry.SetValue(Element.AutomationIdProperty, "RecordTypeNameEntry");
            recordTypeNameEntry.SetValue(EntryView.PlaceholderProperty, "Name");
            recordTypeNameEntry.SetBinding(VisualElement.IsVisibleProperty, "ShowRecordTypeName");
            recordTypeNameEntry.SetBinding(EntryView.TextProperty, "FormName");
            mainLayout.Children.Add(recordTypeNameEntry);

            var basedOnSelector = new PickListSelector();
            basedOnSelector.SetValue(PickListSelector.HeaderProperty, "Based On");
            basedOnSelector.SetBinding(PickListSelector.ItemsSourceProperty, "BasedOnTemplateOptions");
            basedOnSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("SelectedTemplate", BindingMode.TwoWay));
            basedOnSelector.SetBinding(VisualElement.IsVisibleProperty, "AllowBasedOnSelection");
            basedOnSelector.SetValue(PickListSelector.ItemTemplateProperty, new DataTemplate(CreateTemplateItemView));
            basedOnSelector.SetValue(PickListSelector.SelectedItemTemplateProperty, new DataTemplate(CreateSelectedTemplateView));
            mainLayout.Children.Add(basedOnSelector);

            var makeChildLayout = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
                Margin = new Thickness(20, 0, 0, 0)
            };
            makeChildLayout.SetBinding(VisualElement.IsVisibleProperty, "ShowMakeChildCheckbox");
            var makeChildCheckBox = new CheckBox { VerticalOptions = LayoutOptions.Start };
            makeChildCheckBox.SetBinding(CheckBox.IsCheckedProperty, "MakeChild");
            makeChildLayout.Children.Add(makeChildCheckBox);
            makeChildLayout.Children.Add(new Label
            {
                Text = "Group this record type with the one it is being based on",
                FontSize = 12,
                VerticalOptions = LayoutOptions.Center
            });
            mainLayout.Children.Add(makeChildLayout);

            var symbolTypeSelector = new PickListSelector { Margin = new Thickness(0, 6, 0, 0) };
            symbolTypeSelector.SetValue(PickListSelector.HeaderProperty, "Symbol Type");
            symbolTypeSelector.SetBinding(PickListSelector.ItemsSourceProperty, "StyleViewModel.SelectableSymbolTypes");
            symbolTypeSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("StyleViewModel.SelectedSymbolType", BindingMode.TwoWay));
            symbolTypeSelector.SetBinding(VisualElement.IsVisibleProperty, "StyleViewModel.ShowSymbolType");
            symbolTypeSelector.SetValue(PickListSelector.ItemTemplateProperty, new DataTemplate(CreateSymbolTypeItemView));
            symbolTypeSelector.SetValue(PickListSelector.SelectedItemTemplateProperty, new DataTemplate(CreateSelectedSymbolTypeView));
            mainLayout.Children.Add(symbolTypeSelector);

            var symbolStyleLayout = new StackLayout
            {
                Margin = new Thickness(0, 6, 0, 0),
                Orientation = StackOrientation.Horizontal,
                Spacing = 8
            };

            var colorSelector = new PickListSelector();
            colorSelector.SetValue(PickListSelector.HeaderProperty, "Color");
            colorSelector.SetBinding(PickListSelector.ItemsSourceProperty, "StyleViewModel.SelectableColors");
            colorSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("StyleViewModel.SelectedColor", BindingMode.TwoWay));
            colorSelector.StyleClass = new List<string> { "IconMenuItemPickList" };
            symbolStyleLayout.Children.Add(colorSelector);

            var iconSelector = new PickListSelector();
            iconSelector.SetValue(PickListSelector.HeaderProperty, "Icon");
            iconSelector.SetBinding(PickListSelector.ItemsSourceProperty, "StyleViewModel.SelectableIcons");
            iconSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("StyleViewModel.SelectedIcon", BindingMode.TwoWay));
            iconSelector.SetBinding(VisualElement.IsVisibleProperty, "StyleViewModel.ShowIconSelector");
            iconSelector.StyleClass = new List<string> { "IconMenuItemPickList" };
            symbolStyleLayout.Children.Add(iconSelector);

            var shapeSelector = new PickListSelector();
            shapeSelector.SetValue(PickListSelector.HeaderProperty, "Shape");
            shapeSelector.SetBinding(PickListSelector.ItemsSourceProperty, "StyleViewModel.SelectableShapes");
            shapeSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("StyleViewModel.SelectedShape", BindingMode.TwoWay));
            shapeSelector.SetBinding(VisualElement.IsVisibleProperty, "StyleViewModel.ShowSimpleShapeOptions");
            shapeSelector.StyleClass = new List<string> { "IconMenuItemPickList" };
            symbolStyleLayout.Children.Add(shapeSelector);

            mainLayout.Children.Add(symbolStyleLayout);

            var styleOptionsExpander = new Expander();
            styleOptionsExpander.SetBinding(VisualElement.IsVisibleProperty, "AllowAdditionalStyleOptions");

            var secondaryColorLight = Application.Current.Resources["SecondaryColorLight"];
            var secondaryColorDark = Application.Current.Resources["SecondaryColorDark"];

            var expanderHeader = new StackLayout
            {
                Padding = new Thickness(0, 6),
                BackgroundColor = Color.Transparent,
                Orientation = StackOrientation.Horizontal
            };
            var expanderHeaderLabel = new Label
            {
                Text = "Additional style options",
                TextDecorations = TextDecorations.Underline
            };
            expanderHeaderLabel.SetOnAppTheme(Label.TextColorProperty, secondaryColorLight, secondaryColorDark);
            expanderHeader.Children.Add(expanderHeaderLabel);

            var expanderIcon = new AppIconView
            {
                HeightRequest = 13,
                VerticalOptions = LayoutOptions.Center
            };
            expanderIcon.SetValue(AppIconView.IconProperty, AppIcon.Down);
            expanderIcon.SetOnAppTheme(AppIconView.IconColorProperty, secondaryColorLight, secondaryColorDark);
            expanderIcon.SetValue(AppIconView.IconSizeProperty, 13d);
            var expandedTrigger = new DataTrigger(typeof(AppIconView))
            {
                Binding = new Binding("IsExpanded", source: new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(Expander))),
                Value = "True"
            };
            expandedTrigger.Setters.Add(new Setter { Property = AppIconView.IconProperty, Value = AppIcon.Up });
            expanderIcon.Triggers.Add(expandedTrigger);
            expanderHeader.Children.Add(expanderIcon);

            styleOptionsExpander.Header = expanderHeader;

            var styleOptionsFrame = new Frame();
            styleOptionsFrame.SetBinding(BindableObject.BindingContextProperty, "StyleViewModel");
            var styleOptionsLayout = new StackLayout();

            var opacitySlider = new SliderView { Margin = new Thickness(0, 10) };
            opacitySlider.SetValue(SliderView.CaptionProperty, "Opacity");
            opacitySlider.SetBinding(VisualElement.IsVisibleProperty, "IsOpacityEditable");
            opacitySlider.SetValue(SliderView.MaximumProperty, 100d);
            opacitySlider.SetValue(SliderView.MinimumProperty, 0d);
            opacitySlider.SetValue(SliderView.StepProperty, 1d);
            opacitySlider.SetBinding(SliderView.ValueProperty, new Binding("Opacity", converter: (IValueConverter)Resources["NormalizedPercentageConverter"])
            {
                FallbackValue = "100"
            });
            opacitySlider.SetValue(SliderView.ValueFormatProperty, "{0:N0} %");
            styleOptionsLayout.Children.Add(opacitySlider);

            var lineStyleSelector = new PickListSelector();
            lineStyleSelector.SetValue(PickListSelector.HeaderProperty, "Shape");
            lineStyleSelector.SetBinding(VisualElement.IsVisibleProperty, "IsLineStyleEditable");
            lineStyleSelector.SetBinding(PickListSelector.ItemsSourceProperty, "SelectableLineStyles");
            lineStyleSelector.SetBinding(PickListSelector.SelectedItemProperty, new Binding("SelectedLineStyle", BindingMode.TwoWay));
            lineStyleSelector.SetValue(PickListSelector.ItemTemplateProperty, new DataTemplate(CreateLineStyleItemView));
            styleOptionsLayout.Children.Add(lineStyleSelector);

            var lineWeightSlider = new SliderView { Margin = new Thickness(0, 10) };
            lineWeightSlider.SetValue(SliderView.CaptionProperty, "Line Weight");
            lineWeightSlider.SetBinding(VisualElement.IsVisibleProperty, "IsStrokeThicknessEditable");
            lineWeightSlider.SetValue(SliderView.MaximumProperty, 20d);
            lineWeightSlider.SetValue(SliderView.MinimumProperty, 1d);
            lineWeightSlider.SetValue(SliderView.StepProperty, 1d);
            lineWeightSlider.SetBinding(SliderView.ValueProperty, "StrokeThickness");
            styleOptionsLayout.Children.Add(lineWeightSlider);

            var scaleSelector = new PickListSelector();
            scaleSelector.SetValue(PickListSelector.HeaderProperty, "Scale");
            scaleSelector.SetBinding(VisualElement.IsVisibleProperty, "ShowSimpleShapeOptions");
            scaleSelector.SetBinding(PickListSelector.ItemsSourceProperty, "SelectableScaleSizes");
            scaleSelector.SetBinding(PickListSelector.SelectedItemProperty, "SelectedScaleSize");
            scaleSelector.SetValue(PickListSelector.ItemTemplateProperty, new DataTemplate(CreateScaleSizeItemView));
            styleOptionsLayout.Children.Add(scaleSelector);

            styleOptionsFrame.Content = styleOptionsLayout;
            styleOptionsExpander.Content = styleOptionsFrame;
            mainLayout.Children.Add(styleOptionsExpander);

            scrollView.Content = mainLayout;
            popupView.SetValue(ContentView.ContentProperty, scrollView);
            Content = popupView;
        }
    }
}
