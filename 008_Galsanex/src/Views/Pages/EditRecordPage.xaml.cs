/*
 * Xamarin.Forms page whose constructor only builds the layout declared in its XAML.
 */
using Galsanex.ViewModel;
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    public partial class EditRecordPage : ContentPage
    {
        public EditRecordPage()
        {
            InitializeComponent();
        }
    }
}
