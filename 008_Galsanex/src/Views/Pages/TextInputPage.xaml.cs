using AsyncAwaitBestPractices.MVVM;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// Allows the user to enter text for a specific place holder.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TextInputPage : PopupPage
    {
        /// <summary>
        /// Sets no BindingContext; bindings compile against TextInputViewModel, so one must be
        /// assigned before fields or buttons respond.
        /// </summary>
        public TextInputPage()
        {
            InitializeComponent();
        }
    }
}
