/*
 * Code-behind for a sheet page whose layout comes entirely from its compiled XAML.
 */
using Rg.Plugins.Popup.Extensions;
using Galsanex.ViewModel.Filtering;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FilterOptionsPage : SheetPage
    {
        public FilterOptionsPage()
        {
            // Builds the XAML-declared controls; named elements are unusable until this runs.
            InitializeComponent();
        }
    }
}
