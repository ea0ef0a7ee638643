/*
 * Lays out the invite popup as a four-row grid: search, then selection toggle and busy indicator,
 * then the list or e-mail card, then the invite summary.
 */
namespace Galsanex.Views.Pages {
    using Galsanex.Views.Controls;
    using Galsanex.Views.Effects;
    using Xamarin.Forms;
    using iOSVisualElement = Xamarin.Forms.PlatformConfiguration.iOSSpecific.VisualElement;

    public partial class InviteUsersToProjectPage : Rg.Plugins.Popup.Pages.PopupPage {
        private EntryView SearchBox;


        /// <summary>
        /// Builds the popup in code; row 2 stacks the spacer, e-mail card and user list, only one
        /// of the last two visible.
        /// </summary>
        private void InitializeComponent() {
            var resources = Application.Current.Resources;
            var inverseBool = (IValueConverter)resources["InverseBool"];

            var titleLabel = new Label {
                Text = "Invite Users",
                HorizontalOptions = LayoutOptions.FillAndExpand,
                HorizontalTextAlignment = TextAlignment.Center,
            };

            var popupView = new PopupView();
            popupView.SetBinding(PopupView.CloseCommandProperty, "CancelCommand");
            popupView.SetValue(PopupView.ContentPaddingProperty, new Thickness(0));
            popupView.SetValue(PopupView.TitleContentProperty, titleLabel);

            var contentGrid = new Grid {
                RowDefinitions = {
                    new RowDefinition { Height = 80 },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto },
                },
                HorizontalOptions = LayoutOptions.FillAndExpand,
                RowSpacing = 0,
            };

            // Search box
            var searchBox = new EntryView {
                StyleId = "SearchBox",
                Margin = new Thickness(10, 0),
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.CenterAndExpand,
            };
            searchBox.SetValue(EntryView.KeyboardProperty, Keyboard.Email);
            searchBox.SetValue(EntryView.PlaceholderProperty, "Search or type external email");
            searchBox.SetBinding(EntryView.TextProperty, "SearchText");
            SearchBox = searchBox;
            contentGrid.Children.Add(searchBox);

            // Select all / select none
            var selectionToggleButton = new IconButton {
                Margin = new Thickness(10, 0),
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.Start,
            };
            selectionToggleButton.SetBinding(TouchButton.CommandProperty, "ToggleBulkSelectionCommand");
            Grid.SetRow(selectionToggleButton, 1);
            selectionToggleButton.SetValue(LabelButton.LabelTextProperty, "Select All");
            selectionToggleButton.SetBinding(TouchButton.IsVisibleProperty, "ShowSelectionToggle");
            var selectNoneTrigger = new DataTrigger(typeof(IconButton)) {
                Binding = new Binding("ShowSelectNone"),
                Value = "True",
            };
            selectNoneTrigger.Setters.Add(new Setter { Property = LabelButton.LabelTextProperty, Value = "Select None" });
            selectionToggleButton.Triggers.Add(selectNoneTrigger);
            contentGrid.Children.Add(selectionToggleButton);

            // Busy indicator
            var busyIndicator = new ActivityIndicator {
                HorizontalOptions = LayoutOptions.Center,
                HeightRequest = 20,
                WidthRequest = 20,
                VerticalOptions = LayoutOptions.Center,
            };
            Grid.SetRow(busyIndicator, 1);
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");
            busyIndicator.SetBinding(VisualElement.IsVisibleProperty, "IsBusy");
            contentGrid.Children.Add(busyIndicator);

            var spacer = new BoxView {
                WidthRequest = 250,
                HeightRequest = 200,
            };
            Grid.SetRow(spacer, 2);
            contentGrid.Children.Add(spacer);

            // Add external user by e-mail
            var addUserGrid = new Grid {
                Margin = new Thickness(10, 0),
                WidthRequest = 340,
                VerticalOptions = LayoutOptions.StartAndExpand,
                HorizontalOptions = LayoutOptions.FillAndExpand,
            };
            Grid.SetRow(addUserGrid, 2);
            addUserGrid.SetBinding(VisualElement.IsVisibleProperty, "ShowAddUserByEmail");

            var addUserFrame = new Frame {
                VerticalOptions = LayoutOptions.Start,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Padding = new Thickness(12),
                HasShadow = true,
                CornerRadius = 6f,
                Margin = new Thickness(2, 6),
            };
            addUserFrame.SetValue(iOSVisualElement.IsShadowEnabledProperty, true);
            addUserFrame.SetValue(iOSVisualElement.ShadowColorProperty, Color.Black);
            addUserFrame.SetValue(iOSVisualElement.ShadowOpacityProperty, 0.4);
            addUserFrame.SetValue(iOSVisualElement.ShadowRadiusProperty, 2d);
            addUserFrame.SetBinding(Interaction.TappedCommandProperty, "AddUserByEmailCommand");

            var addUserContent = new StackLayout {
                HorizontalOptions = LayoutOptions.FillAndExpand,
                Spacing = 2,
            };
            addUserContent.Effects.Add(new TouchEffectWorkaround { CascadeWorkaround = true });

            var addUserRow = new StackLayout();

            var addUserHeader = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                Spacing = 0,
            };
            var addIcon = new AppIconView {
                Margin = new Thickness(2, 0),
                HeightRequest = 16,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 16,
            };
            addIcon.SetValue(AppIconView.IconProperty, Galsanex.Model.AppIcon.Add);
            addIcon.SetValue(AppIconView.IconColorProperty, Color.LightGray);
            addUserHeader.Children.Add(addIcon);
            addUserHeader.Children.Add(new Label {
                Text = "Click here to add external user",
                VerticalOptions = LayoutOptions.Center,
            });
            addUserRow.Children.Add(addUserHeader);

            var emailLabel = new Label {
                Margin = new Thickness(20, 0, 0, 0),
                VerticalOptions = LayoutOptions.Center,
            };
            emailLabel.SetBinding(Label.TextProperty, new Binding("SearchText", BindingMode.OneWay));
            addUserRow.Children.Add(emailLabel);

            addUserContent.Children.Add(addUserRow);
            addUserFrame.Content = addUserContent;
            addUserGrid.Children.Add(addUserFrame);
            contentGrid.Children.Add(addUserGrid);

            // User list
            var usersScrollView = new ScrollView {
                Margin = new Thickness(10, 0),
                WidthRequest = 340,
            };
            Grid.SetRow(usersScrollView, 2);
            usersScrollView.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowAddUserByEmail", converter: inverseBool));

            var usersLayout = new StackLayout {
                Margin = new Thickness(0, 0, 0, 10),
            };
            usersLayout.SetBinding(BindableLayout.ItemsSourceProperty, "FilteredUsers");
            BindableLayout.SetEmptyView(usersLayout, new Label {
                Margin = new Thickness(20),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                Text = "Invite users by entering their emails on the search bar.",
            });

            BindableLayout.SetItemTemplate(usersLayout, CreateUserItemTemplate());

            usersScrollView.Content = usersLayout;
            contentGrid.Children.Add(usersScrollView);

            // Selection summary and invite button
            var selectionGrid = new Grid();
            Grid.SetRow(selectionGrid, 3);
            selectionGrid.SetBinding(VisualElement.IsVisibleProperty, "HasSelected");

            var divider = new BoxView {
                HeightRequest = 1,
                VerticalOptions = LayoutOptions.Start,
            };
            divider.SetOnAppTheme(VisualElement.BackgroundColorProperty, resources["LightDividerOnSurfaceColor"], resources["DarkDividerOnSurfaceColor"]);
            selectionGrid.Children.Add(divider);

            var selectionFrame = new Frame {
                Margin = new Thickness(8),
                HeightRequest = 120,
                HasShadow = Device.RuntimePlatform != Device.iOS,
                CornerRadius = 12f,
            };
            selectionFrame.SetOnAppTheme(Frame.BorderColorProperty, resources["LightSurfaceAlternateColor"], resources["DarkSurfaceAlternateColor"]);
            selectionFrame.SetValue(iOSVisualElement.IsShadowEnabledProperty, true);
            selectionFrame.SetValue(iOSVisualElement.ShadowColorProperty, Color.Black);
            selectionFrame.SetValue(iOSVisualElement.ShadowOpacityProperty, 0.4);
            selectionFrame.SetValue(iOSVisualElement.ShadowRadiusProperty, 2d);

            var selectionContent = new StackLayout();

            var selectedCountText = new FormattedString();
            selectedCountText.Spans.Add(new Span { Text = "Number of selected users: " });
            var selectedCountSpan = new Span();
            selectedCountSpan.SetBinding(Span.TextProperty, "NumberOfSelectedUsers");
            selectedCountText.Spans.Add(selectedCountSpan);
            selectionContent.Children.Add(new Label { FormattedText = selectedCountText });

            var filterRow = new StackLayout {
                Orientation = StackOrientation.Horizontal,
                HeightRequest = 30,
                Spacing = 0,
            };
            var filterCheckBox = new CheckBoxView {
                WidthRequest = 30,
                Margin = new Thickness(0),
                TranslationX = -8,
            };
            filterCheckBox.SetBinding(CheckBoxView.IsCheckedProperty, "FilterSelected");
            filterCheckBox.SetValue(CheckBoxView.PaddingProperty, new Thickness(0));
            filterCheckBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSelectNone", converter: inverseBool));
            filterRow.Children.Add(filterCheckBox);

            var filterLabel = new Label {
                Text = "Show Selected Only",
                VerticalOptions = LayoutOptions.Center,
                HorizontalOptions = LayoutOptions.Start,
            };
            filterLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowSelectNone", converter: inverseBool));
            filterRow.Children.Add(filterLabel);
            selectionContent.Children.Add(filterRow);

            var inviteButton = new LabelButton {
                Margin = new Thickness(6, 6, 6, 12),
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center,
                WidthRequest = 200,
            };
            inviteButton.SetBinding(TouchButton.CommandProperty, "SelectOkCommand");
            if (Device.RuntimePlatform == Device.Android) {
                inviteButton.CornerRadius = 20;
            } else if (Device.RuntimePlatform == Device.iOS) {
                inviteButton.CornerRadius = 17;
            }
            inviteButton.SetValue(LabelButton.LabelFontSizeProperty, 14d);
            inviteButton.SetValue(LabelButton.LabelTextProperty, "Invite Users");
            inviteButton.SetValue(TouchButton.ShowBorderProperty, false);
            inviteButton.LabelTextColor = (Color)resources["OnSecondaryColor"];
            inviteButton.SetOnAppTheme(TouchButton.BackgroundColorProperty, resources["SecondaryColor"], resources["SecondaryColorDark"]);
            selectionContent.Children.Add(inviteButton);

            selectionFrame.Content = selectionContent;
            selectionGrid.Children.Add(selectionFrame);
            contentGrid.Children.Add(selectionGrid);

            popupView.Content = contentGrid;
            Content = popupView;
        }
    }
}
