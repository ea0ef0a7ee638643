/*
 * Builds the user-invite popup in code and binds every control by property name to the view model
 * in BindingContext, so search text, commands, visibility flags and counts all come from that
 * model. The constructor builds the controls, then ties the page's busy flag to the model and
 * listens for context changes.
 */
using Rg.Plugins.Popup.Pages;
using Galsanex.Models;
using Galsanex.Storage.Projects;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.CommunityToolkit.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InviteUsersToProjectPage : PopupPage
    {
        private EntryView SearchBox;

        public InviteUsersToProjectPage()
        {
            InitializeComponent();
            // Records the current app version and build in Xamarin.Essentials' launch history each
            // time the page is created.
            Xamarin.Essentials.VersionTracking.Track();
            // The path "IsBusy" is resolved on the BindingContext, so the page's busy flag follows
            // the view model.
            SetBinding(IsBusyProperty, new Binding(nameof(IsBusy)));
            
            BindingContextChanged += InviteUsersToProject_BindingContextChanged;
        }

        public ILog Logger { get; set; } = Infrastructure.Log.Instance;

        /// <summary>
        /// The user list binds ShowAddUserByEmail inverted, so it and the e-mail invite button
        /// never show together.
        /// </summary>
        private void InitializeComponent()
        {
            var invertedBoolConverter = new InvertedBoolConverter();

            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.SetBinding(Button.CommandProperty, nameof(InviteUsersToProjectViewModel.CancelCommand));

            SearchBox = new EntryView();
            SearchBox.SetBinding(EntryView.TextProperty, nameof(InviteUsersToProjectViewModel.SearchText));

            var bulkSelectionButton = new Button { Text = "Select all" };
            bulkSelectionButton.SetBinding(Button.CommandProperty, nameof(InviteUsersToProjectViewModel.ToggleBulkSelectionCommand));
            bulkSelectionButton.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.ShowSelectionToggle));

            var busyIndicator = new ActivityIndicator();
            busyIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(InviteUsersToProjectViewModel.IsBusy));
            busyIndicator.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.IsBusy));

            var addUserByEmailButton = new Button();
            addUserByEmailButton.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.ShowAddUserByEmail));
            addUserByEmailButton.SetBinding(Button.CommandProperty, nameof(InviteUsersToProjectViewModel.AddUserByEmailCommand));
            addUserByEmailButton.SetBinding(Button.TextProperty, nameof(InviteUsersToProjectViewModel.SearchText), stringFormat: "Invite {0}");

            var usersView = new CollectionView();
            usersView.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.ShowAddUserByEmail), converter: invertedBoolConverter);
            usersView.SetBinding(ItemsView.ItemsSourceProperty, nameof(InviteUsersToProjectViewModel.FilteredUsers));

            var selectionFooter = new StackLayout { Orientation = StackOrientation.Horizontal };
            selectionFooter.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.HasSelected));

            var selectedCountLabel = new Label { VerticalOptions = LayoutOptions.Center };
            selectedCountLabel.SetBinding(Label.TextProperty, nameof(InviteUsersToProjectViewModel.NumberOfSelectedUsers), stringFormat: "{0} selected");

            var filterSelectedCheckBox = new CheckBox();
            filterSelectedCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(InviteUsersToProjectViewModel.FilterSelected));

            var selectNoneLabel = new Label { Text = "Select none", VerticalOptions = LayoutOptions.Center };
            selectNoneLabel.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.ShowSelectNone));

            var selectAllLabel = new Label { Text = "Select all", VerticalOptions = LayoutOptions.Center };
            selectAllLabel.SetBinding(IsVisibleProperty, nameof(InviteUsersToProjectViewModel.ShowSelectNone), converter: invertedBoolConverter);

            selectionFooter.Children.Add(selectedCountLabel);
            selectionFooter.Children.Add(filterSelectedCheckBox);
            selectionFooter.Children.Add(selectNoneLabel);
            selectionFooter.Children.Add(selectAllLabel);

            var okButton = new Button { Text = "OK" };
            okButton.SetBinding(Button.CommandProperty, nameof(InviteUsersToProjectViewModel.SelectOkCommand));

            Content = new StackLayout
            {
                Children =
                {
                    cancelButton,
                    SearchBox,
                    bulkSelectionButton,
                    busyIndicator,
                    addUserByEmailButton,
                    usersView,
                    selectionFooter,
                    okButton
                }
            };
        }

        private void InviteUsersToProject_BindingContextChanged(object sender, System.EventArgs e)
        {
            if (BindingContext is InviteUsersToProjectViewModel context)
            {
                
            }
        }

        public EntryView SearchBoxView => SearchBox;
    }
}
