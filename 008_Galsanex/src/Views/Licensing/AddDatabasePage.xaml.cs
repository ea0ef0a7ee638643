using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AddDatabasePage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the AddDatabaseViewModel.
        /// </summary>
        public AddDatabasePage()
        {
            InitializeComponent();
        }
    }
}
