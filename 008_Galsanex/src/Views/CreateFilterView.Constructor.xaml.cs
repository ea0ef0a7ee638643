/*
 * Creates the content view and builds its compiled XAML layout on construction.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CreateFilterView : ContentView
    {
        public CreateFilterView()
        {
            // Named XAML elements stay unset until this call runs.
            InitializeComponent();
        }
    }
}
