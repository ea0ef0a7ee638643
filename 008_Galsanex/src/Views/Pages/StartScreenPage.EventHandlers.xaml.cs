using System.Linq;
using System.Threading.Tasks;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Filtering;
using Galsanex.Views.Controls;
using Galsanex.Views.Pages.Mapping;
using Galsanex.Views.Popup;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static Galsanex.Resources.LanguageResource;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// A page used to allow users to create new records, sync all records, or open a local record
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartScreenPage : ContentPageWithSearch
    {
        /// <summary>
        /// A list of content Views that will be indexed when a users searches for content
        /// </summary>
        protected override View[] ContentViews => new View[] { immediateAccessRecordList };

        /// <summary>
        /// create a new instance of the start screen page
        /// </summary>
        public StartScreenPage()
        {
            InitializeComponent();
            SearchViewModel = new StartScreenSearchViewModel();
            // The callout is set through the main thread queue so it runs after construction, once
            // the page's controls exist.
            MainThread.BeginInvokeOnMainThread(() => { syncCalloutPopup.IsVisible = SyncErrorCalloutService.GetInstance().ShouldShowSyncError(); });
        }

        /// <summary>
        /// Handles the event when the view controller's view is about to become visible.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Sync results are only watched while the page is on screen; OnDisappearing removes
            // this subscription so a hidden page is not updated and is not kept alive by
            // MessagingCenter.
            MessagingCenter.Subscribe<SyncManager>(this, RuntimeEvent.SyncCompleted, SyncManagerSyncComplete);
        }

        /// <summary>
        /// Handles the event when the view controller's view is about to become invisible.
        /// </summary>
        protected override void OnDisappearing()
        {
            // Each Subscribe in OnAppearing must be matched here, or a repeated appear would leave
            // stale handlers behind.
            MessagingCenter.Unsubscribe<SyncManager>(this, RuntimeEvent.SyncCompleted);
            base.OnDisappearing();
        }

        /// <summary>
        /// Loads the app version from the settings file and displays it to the user
        /// </summary>
        private void LoadAppVersion()
        {
            applicationVersionLabel.Text = string.Format(Language.Controller_StartScreen_AppVersion, Settings.Current.Settings.ApplicationVersion);
        }

        /// <summary>
        /// when the user taps on the add record item, open the create new record page
        /// </summary>
        /// <param name="sender">the object sending the event</param>
        /// <param name="e">the tap event arguments</param>
        private async void AccessTap(object sender, System.EventArgs e)
        {
            await Navigation.PushAsync(new MapPage());
            // Clears the list selection after returning, so the same record can be tapped again
            // and does not stay highlighted.
            if (recordList.SelectedItem is StartScreenItem item)
            {
                item.Result.IsSelected = false;
                recordList.SelectedItem = null;
            }
        }

        /// <summary>
        /// when the user presses the search button, perform the search
        /// </summary>
        /// <param name="sender">the object sending the message</param>
        /// <param name="e">the tap event arguments</param>
        private void SearchTap(object sender, System.EventArgs e)
        {
            ToggleSearchActive();
        }

        /// <summary>
        /// Goes to the map page and tells it to start a new record
        /// </summary>
        /// <param name="sender">the object sending the callback</param>
        /// <param name="e">the event arguments</param>
        private async void NewRecordClicked(object sender, System.EventArgs e)
        {
            // This static flag is read by the map page; it is set before the page is pushed so the
            // new page sees it.
            MapPage.StartNewRecord = true;
            await Navigation.PushAsync(new MapPage());
        }

        /// <summary>
        /// Goes to the sync page via the navigation bar
        /// </summary>
        /// <param name="sender">the object sending the callback</param>
        /// <param name="e">the event arguments</param>
        private async void SyncButtonTapped(object sender, System.EventArgs e)
        {
            // Opening the sync page counts as dealing with the error: the callout is hidden and
            // the dismissal time is stored so the service can hold it back for a while.
            syncCalloutPopup.IsVisible = false;
            SyncErrorCalloutService.GetInstance().SetCalloutDismissedDate();
            await Navigation.PushModalAsync(new NavigationPageWithLock(new SyncActivityPage()));
        }

        /// <summary>
        /// Updates the sync error callout, making sure it is done on the main thread
        /// </summary>
        private void CheckSyncService()
        {
            // if the main thread is running, update the UI to show a sync error callout
            if (MainThread.IsMainThread)
            {
                syncCalloutPopup.IsVisible = SyncErrorCalloutService.GetInstance().ShouldShowSyncError();
            }
            else
            {
                // otherwise invoke on the main thread, OnAppearing may not be called by system
                MainThread.InvokeOnMainThreadAsync(() => { syncCalloutPopup.IsVisible = SyncErrorCalloutService.GetInstance().ShouldShowSyncError(); });
            }
        }

        /// <summary>
        /// Shows a popup so the user can make a decision about how to resolve sync error
        /// </summary>
        private async void SyncErrorPopup()
        {
            var result = await App.PopupNavigation.CreateAndShowDialog(Language.Callout_SyncError_Title, Language.Callout_SyncError_Message, Language.General_Verb_Remind, Language.Callout_SyncError_Dismiss);

            // A false result means the user chose the dismiss option rather than the remind
            // option; reminding leaves the callout visible.
            if (!result)
            {
                SyncErrorCalloutService.GetInstance().SetCalloutDismissedDate();
                syncCalloutPopup.IsVisible = false;
            }
        }

        /// <summary>
        /// Call our Sync Helper to reset all of our records
        /// </summary>
        /// <param name="sender">the button that was tapped</param>
        /// <param name="e">the event arguments</param>
        private async void ResetRecordsClicked(object sender, System.EventArgs e)
        {
            var result = await App.PopupNavigation.CreateAndShowDialog(Language.Controller_StartScreen_ResetRecordsTitle, Language.Controller_StartScreen_ResetRecordsMessage);
            // Nothing is reset unless the user confirms the dialog.
            if (!result)
            {
                return;
            }

            var resetResult = await SyncManager.ResetAllRecords();
            ShowResetRecordsResults(resetResult);
        }

        /// <summary>
        /// Gets called from the sync manager events
        /// </summary>
        /// <param name="sender">the sync manager</param>
        public void SyncManagerSyncComplete(SyncManager sender)
        {
            // Sync completion can be reported from a background thread, so the callout check is
            // moved to the main thread before it touches the UI.
            MainThread.InvokeOnMainThreadAsync(CheckSyncService);
        }

        /// <summary>
        /// Shows the alert popups for the results or error of the reset records tool
        /// </summary>
        /// <param name="resetResult">the result of the reset record tool</param>
        private async void ShowResetRecordsResults(bool resetResult)
        {
            if (resetResult)
            {
                // After a successful reset the records are synced again on a worker thread so the
                // UI stays responsive. A failed sync after a good reset is shown as a partial
                // success, not a failure.
                var syncResult = await Task.Factory.StartNew(() => SyncManager.SyncRecords(null));
                if (syncResult)
                {
                    await DisplayAlert(Language.Controller_StartScreen_ResetRecordsSuccessTitle, Language.Controller_StartScreen_ResetRecordsSuccessMessage, Language.General_Dismiss);
                }
                else
                {
                    await DisplayAlert(Language.Controller_StartScreen_ResetRecordsPartialSuccessTitle, Language.Controller_StartScreen_ResetRecordsPartialSuccessMessage, Language.General_Dismiss);
                }
            }
            else
            {
                await DisplayAlert(Language.Controller_StartScreen_ResetRecordsFailTitle, Language.Controller_StartScreen_ResetRecordsFailMessage, Language.General_Dismiss);
            }
        }

        /// <summary>
        /// Handles the changed event for properties
        /// </summary>
        private void CorePropertyChanged()
        {
            // Any search state change closes the shell flyout first, so it does not cover the
            // search results.
            App.AppShellView.FlyoutIsPresented = false;

            switch (SearchViewModel.State)
            {
                case SearchViewModel.SearchState.Inactive:
                    recordPage.IsVisible = true;
                    welcomeBackLabel.IsVisible = true;
                    searchBar.IsVisible = true;
                    headerLabel.IsVisible = true;
                    // Leaving search removes the update source and clears the term, so the next
                    // search starts empty and the list is no longer re-indexed.
                    SearchViewModel.UpdateSource = null;
                    SearchViewModel.SearchTerm = null;
                    break;
                case SearchViewModel.SearchState.Active:
                    SearchViewModel.UpdateSource = immediateAccessRecordList;
                    recordPage.IsVisible = false;
                    welcomeBackLabel.IsVisible = false;
                    // A swipe into search keeps the search bar shown and hides the header. A tap
                    // also hides the header. Otherwise the header stays visible.
                    if (SearchViewModel.SwipeState == SearchViewModel.SearchSwipeState.DidSwipe)
                    {
                        headerLabel.IsVisible = false;
                        searchBar.IsVisible = true;
                    }
                    else if (SearchViewModel.TapState == SearchViewModel.SearchTapState.DidTap)
                    {
                        headerLabel.IsVisible = false;
                    }
                    else
                    {
                        headerLabel.IsVisible = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Creates the template that shows a selectable item as a rounded toggle button with a trailing icon
        /// </summary>
        /// <returns>the data template for a cascading selection item</returns>
        private DataTemplate CreateSelectionItemTemplate()
        {
            return new DataTemplate(() =>
            {
                var grid = new Grid();

                var button = new IconButton();
                // The right padding of 30 leaves room for the 30-wide close icon added below, so
                // the label text never runs under it.
                button.SetValue(TouchButton.PaddingProperty, new Thickness(10, 5, 30, 5));
                // The surface colour follows the system light or dark theme; both keys must exist
                // in the application resources or the cast throws.
                button.SetAppThemeColor(TouchButton.BackgroundColorProperty, (Color)Application.Current.Resources["LightSurfaceColor"], (Color)Application.Current.Resources["DarkSurfaceColor"]);
                button.SetBinding(TouchButton.CommandProperty, nameof(CascadingSelectionItem.ToggleSelectCommand));
                // A corner radius of 20 on a height of 40 is half the height, which turns the ends
                // into full semicircles.
                button.SetValue(TouchButton.CornerRadiusProperty, 20d);
                button.HeightRequest = 40;
                button.SetBinding(IconButton.IconProperty, nameof(CascadingSelectionItem.Icon));
                button.SetBinding(IconButton.IconColorProperty, nameof(CascadingSelectionItem.Color));
                button.SetBinding(LabelButton.LabelTextProperty, nameof(CascadingSelectionItem.Text));
                button.SetValue(TouchButton.ShowBorderProperty, false);
                button.SetValue(TouchButton.ShowShadowProperty, true);
                grid.Children.Add(button);

                // InputTransparent lets taps on the close glyph fall through to the button
                // underneath, so the whole chip runs ToggleSelectCommand.
                var icon = new AppIconView
                {
                    Margin = new Thickness(0, 0, 2, 0),
                    HeightRequest = 14,
                    HorizontalOptions = LayoutOptions.End,
                    InputTransparent = true,
                    Opacity = 0.75,
                    VerticalOptions = LayoutOptions.Center,
                    WidthRequest = 30
                };
                icon.SetValue(AppIconView.IconProperty, AppIcon.Close);
                grid.Children.Add(icon);

                return grid;
            });
        }
    }
}
