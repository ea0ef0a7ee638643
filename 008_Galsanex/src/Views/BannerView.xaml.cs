/*
 * Code-behind for a Xamarin.Forms content view whose layout comes from compiled XAML.
 */
using Galsanex.ViewModel;
using Galsanex.Views.Converters;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BannerView : ContentView
    {
        public BannerView()
        {
            // Builds the children declared in the XAML; without it the view stays empty.
            InitializeComponent();
        }
        
    }
}
