/*
 * Builds the page's compiled XAML layout when the page is constructed.
 */
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StartScreenPage : ContentPageWithSearch
    {
        public StartScreenPage()
        {
            // Controls named in the XAML stay null until this call creates them.
            InitializeComponent();
        }
    }
}
