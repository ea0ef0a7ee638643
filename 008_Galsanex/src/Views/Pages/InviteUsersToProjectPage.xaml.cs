/*
 * Code-behind for a popup page built on Rg.Plugins.Popup, whose layout comes from compiled XAML.
 */
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class InviteUsersToProjectPage : PopupPage
    {
        public InviteUsersToProjectPage()
        {
            // Builds the XAML-defined controls; named elements are null before this call.
            InitializeComponent();
        }
    }
}
