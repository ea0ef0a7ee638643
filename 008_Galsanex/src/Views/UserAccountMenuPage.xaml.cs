/*
 * Shows a popup account menu whose binding context is cached as the account-menu view model.
 * Tapping another account opens an options sheet, and choosing the remove option logs that account
 * out through the view model's command.
 */
using Rg.Plugins.Popup.Pages;
using System;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    /// <summary>
    /// Interaction logic for UserAccountMenuPage.xaml
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UserAccountMenuPage : PopupPage
    {
        private UserAccountMenuViewModel _vm;
        private const string REMOVE_ACCOUNT_STRING = "Remove Account";

        public UserAccountMenuPage()
        {
            InitializeComponent();
        }

        protected override void OnBindingContextChanged()
        {
            base.OnBindingContextChanged();
            // The as cast leaves _vm null when the context is some other type, and the click
            // handler then does nothing.
            _vm = BindingContext as UserAccountMenuViewModel;
        }

        async void OnOtherAccountClick(object sender, EventArgs e)
        {
            var action = await DisplayActionSheet("Options",
                "Cancel",
                null,
                REMOVE_ACCOUNT_STRING);

            View element = (View)sender;
            // The account comes from the tapped view's own binding context.
            var account = (UserAccount)element.BindingContext;
            if (_vm != null && account != null)
            {
                // Cancel or dismissing the sheet returns a different value, so no account is
                // logged out.
                if(action == REMOVE_ACCOUNT_STRING)
                {
                    await _vm.LogoutAccountCommand.ExecuteAsync(account);
                }
            }
        }
    }
}
