/*
 * Builds the project setup popup in code, binding its controls to view-model members by name.
 */
using System;
using Galsanex.Model;
using Galsanex.ViewModel;
using Rg.Plugins.Popup.Pages;
using Galsanex.Views.Behaviors;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using PickListSelector = Galsanex.Views.Controls.PickListSelector;

namespace Galsanex.Views.Pages
{
    public partial class NewDatabaseSetupPage : PopupPage
    {
        /// <summary>
        /// Adds resources first because later lines fetch the converter and adapter from them by
        /// key.
        /// </summary>
        private void InitializeComponent()
        {
            AutomationId = "NewDatabaseSetupPage";

            Resources.Add("InvertedBoolConverter", new Xamarin.CommunityToolkit.Converters.InvertedBoolConverter());
            Resources.Add("TemplateOptionViewGroupAdapter", new TemplateOptionViewGroupAdapter());

            var popupView = new PopupView
            {
                AutomationId = "NewDatabaseSetupPopupView",
                TitleContent = "Project Setup",
                WidthRequest = 400
            };

            popupView.SetBinding(PopupView.CloseCommandProperty, new Binding("CloseCommand"));
            popupView.SetBinding(PopupView.OkCommandProperty, new Binding("SelectOkCommand"));

            var scrollView = new ScrollView { Margin = new Thickness(12) };
            var stackLayout = new StackLayout { Margin = new Thickness(10), Spacing = 0 };

            #region Project Name

            var databaseNameEntryView = new EntryView
            {
                Margin = new Thickness(0),
                AutomationId = "NewDatabaseSetupDatabaseName",
                FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("16"),
                Placeholder = "Name"
            };

            databaseNameEntryView.SetValue(ContextualHelp.HelpTextProperty, "Enter a project name");
            databaseNameEntryView.SetValue(
                Validation.SourceProperty,
                new NameOfExtension { Binding = new Binding("DatabaseName") }.ProvideValue(null));
            databaseNameEntryView.SetBinding(EntryView.IsReadOnlyProperty, new Binding("IsNameReadOnly"));
            databaseNameEntryView.SetBinding(EntryView.TextProperty, new Binding("DatabaseName"));

            stackLayout.Children.Add(databaseNameEntryView);

            #endregion

            #region Loading Templates

            var templatesSelectorGrid = new Grid();

            var templateLoadingIndicator = new ActivityIndicator
            {
                Margin = new Thickness(10),
                HorizontalOptions = LayoutOptions.Center
            };
            templateLoadingIndicator.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding("LoadingTemplates"));

            templatesSelectorGrid.Children.Add(templateLoadingIndicator);

            #endregion

            #region Templates Selector

            var templatesGroupedAdapterBehavior = new PickListSelectorGroupedViewAdapterBehavior
            {
                Adapter = (IGroupedViewAdapter)Resources["TemplateOptionViewGroupAdapter"]
            };
            templatesGroupedAdapterBehavior.SetBinding(
                GroupedViewAdapterBehavior.ItemsSourceProperty,
                new Binding("SelectableTemplates"));

            var templatesSelector = new PickListSelector
            {
                DisplayMemberName = "Text",
                Header = "Template",
                IsGrouped = true,
                Behaviors = { templatesGroupedAdapterBehavior },
                GroupHeaderTemplate = new DataTemplate(() => new Label()),
                StyleClass = new [] { "IconAndTextMenuItemPickList" }
            };
            templatesSelector.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding("ShowTemplates"));
            templatesSelector.SetBinding(
                PickListSelector.SelectedItemProperty,
                new Binding("SelectedTemplate"));

            #endregion

            var selectTemplateLayout = new StackLayout { Margin = new Thickness(0, 10, 0, 0) };
            selectTemplateLayout.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding(
                    "IsEdit",
                    BindingMode.OneWay,
                    (IValueConverter)Resources["InvertedBoolConverter"]));

            templatesSelectorGrid.Children.Add(templatesSelector);

            selectTemplateLayout.Children.Add(templatesSelectorGrid);

            stackLayout.Children.Add(selectTemplateLayout);

            #region Projects Selector

            var projectsSelectorLayout = new StackLayout { Margin = new Thickness(0, 10, 0, 0) };
            projectsSelectorLayout.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding("ShowAvailableProjectTypes"));

            var projectsSelector = new PickListSelector
            {
                Header = "Project Type"
            };
            projectsSelector.SetBinding(
                PickListSelector.ItemsSourceProperty,
                new Binding("SelectableProjectTypes"));
            projectsSelector.SetBinding(
                PickListSelector.SelectedItemProperty,
                new Binding("SelectedProjectType") { Mode = BindingMode.TwoWay });

            projectsSelector.ItemTemplate = new DataTemplate(
                () =>
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Children =
                    {
                        projectsSelector.CreateIconAndTextMenuItemPickListTextControl(tc =>
                        {
                            tc.SetBinding(Label.TextProperty, "Text");
                            tc.SetValue(Label.TextColorProperty, Application.Current.Resources["PrimaryColor"]);
                        })
                    }
                });

            projectsSelector.SelectedItemTemplate = new DataTemplate(
                () =>
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Children =
                    {
                        projectsSelector.CreateIconAndTextMenuItemPickListTextControl(tc =>
                        {
                            tc.SetBinding(Label.TextProperty, "SelectedItem.Text");
                            tc.SetValue(Label.TextColorProperty, Application.Current.Resources["PrimaryColor"]);
                        })
                    }
                });

            projectsSelectorLayout.Children.Add(projectsSelector);
            stackLayout.Children.Add(projectsSelectorLayout);

            #endregion
            #region Subscription Selector

            var subscriptionSelectorLayout = new StackLayout { Margin = new Thickness(0, 10, 0, 0) };
            subscriptionSelectorLayout.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding("ShowSubscriptionOptions"));

            var selectSubscriptionButton = new LabelButton();
            selectSubscriptionButton.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding(
                    "ShowAvailableSubscriptions",
                    BindingMode.OneWay,
                    (IValueConverter)Resources["InvertedBoolConverter"]));
            selectSubscriptionButton.SetBinding(
                TouchButton.CommandProperty,
                new Binding("ShowAvailableSubscriptionsCommand"));

            selectSubscriptionButton.BackgroundColor = Color.Transparent;
            selectSubscriptionButton.BorderColor = (Color)Application.Current.Resources["PrimaryColor"];
            selectSubscriptionButton.LabelText = "Change Subscription";
            selectSubscriptionButton.LabelTextColor = (Color)Application.Current.Resources["PrimaryColor"];
            selectSubscriptionButton.HorizontalOptions = LayoutOptions.Start;
            selectSubscriptionButton.VerticalOptions = LayoutOptions.Center;

            subscriptionSelectorLayout.Children.Add(selectSubscriptionButton);

            var subscriptionSelector = new PickListSelector { Header = "Subscription" };
            subscriptionSelector.SetBinding(
                PickListSelector.ItemsSourceProperty,
                new Binding("SelectableSubscriptions"));
            subscriptionSelector.SetBinding(
                PickListSelector.SelectedItemProperty,
                new Binding("SelectedSubscription") { Mode = BindingMode.TwoWay });
            subscriptionSelector.SetBinding(
                VisualElement.IsVisibleProperty,
                new Binding("ShowAvailableSubscriptions"));

            subscriptionSelector.ItemTemplate = new DataTemplate(
                () =>
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Children =
                    {
                        subscriptionSelector.CreateMenuItemPickListTextControl(tc => tc.SetBinding(Label.TextProperty, "Text"))
                    }
                });

            subscriptionSelector.SelectedItemTemplate = new DataTemplate(
                () =>
                new StackLayout
                {
                    HorizontalOptions = LayoutOptions.Fill,
                    Children =
                    {
                        subscriptionSelector.CreateMenuItemPickListTextControl(tc => tc.SetBinding(Label.TextProperty, "SelectedItem.Text"))
                    }
                });

            subscriptionSelectorLayout.Children.Add(subscriptionSelector);

            stackLayout.Children.Add(subscriptionSelectorLayout);

            #endregion

            #region Appearance and Icon

            var appearanceAndIconLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center, Spacing = 8 };

            var appearanceSelector = new PickListSelector { Header = "Color" };
            appearanceSelector.SetBinding(
                PickListSelector.ItemsSourceProperty,
                new Binding("SelectableColors"));
            appearanceSelector.SetBinding(
                PickListSelector.SelectedItemProperty,
                new Binding("SelectedColor") { Mode = BindingMode.TwoWay });

            appearanceSelector.StyleClass = new [] { "IconMenuItemPickList" };
            appearanceAndIconLayout.Children.Add(appearanceSelector);

            var iconSelector = new PickListSelector{ Header = "Icon" };
            iconSelector.SetBinding(
                PickListSelector.ItemsSourceProperty,
                new Binding("SelectableIcons"));
            iconSelector.SetBinding(
                PickListSelector.SelectedItemProperty,
                new Binding("SelectedIcon") { Mode = BindingMode.TwoWay });

            iconSelector.StyleClass = new [] { "IconMenuItemPickList" };
            appearanceAndIconLayout.Children.Add(iconSelector);
            appearanceAndIconLayout.Margin = new Thickness(0, 10, 0, 0);

            stackLayout.Children.Add(appearanceAndIconLayout);
            #endregion

            #region Template Editor

            var templateEditorLayout = new StackLayout { Orientation = StackOrientation.Horizontal, HorizontalOptions = LayoutOptions.Center };

            var editTemplatesButton = new IconButton { Icon = AppIcon.Edit, HorizontalOptions = LayoutOptions.Center };
            editTemplatesButton.SetOnAppTheme<object>(
                VisualElement.BackgroundProperty,
                Application.Current.Resources["LightSurfaceAlternateColor"],
                Application.Current.Resources["DarkSurfaceAlternateColor"]);
            editTemplatesButton.SetBinding(TouchButton.CommandProperty, new Binding("EditFormsCommand"));
            editTemplatesButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEdit"));
            editTemplatesButton.Margin = new Thickness(0, 10, 0, 0);
            editTemplatesButton.LabelText = "Edit Template";
            editTemplatesButton.VerticalOptions = LayoutOptions.End;

            var manageAccessButton = new IconButton { Icon = AppIcon.Sharing, HorizontalOptions = LayoutOptions.Center };
            manageAccessButton.SetOnAppTheme<object>(
                VisualElement.BackgroundProperty,
                Application.Current.Resources["LightSurfaceAlternateColor"],
                Application.Current.Resources["DarkSurfaceAlternateColor"]);
            manageAccessButton.SetBinding(TouchButton.CommandProperty, new Binding("ManageAccessCommand"));
            manageAccessButton.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsManageAccessButtonVisible"));
            manageAccessButton.Margin = new Thickness(0, 10, 0, 0);
            manageAccessButton.LabelText = "Manage Access";
            manageAccessButton.VerticalOptions = LayoutOptions.End;

            templateEditorLayout.Children.Add(editTemplatesButton);
            templateEditorLayout.Children.Add(manageAccessButton);

            stackLayout.Children.Add(templateEditorLayout);

            #endregion

            scrollView.Content = stackLayout;
            popupView.Content = scrollView;
            Content = popupView;
        }
    }
}
