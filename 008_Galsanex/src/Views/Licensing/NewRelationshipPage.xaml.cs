using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class NewRelationshipPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the NewRelationshipViewModel.
        /// </summary>
        public NewRelationshipPage()
        {
            InitializeComponent();
        }
    }
}
