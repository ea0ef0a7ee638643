/*
 * Code-behind for a content page whose layout is declared in XAML and compiled at build time; the
 * constructor only builds that view.
 */
using LorroMex.IO;
using Galsanex.ViewModel;
using Galsanex.Views.Pages;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.CommunityToolkit.ObjectModel;
using Galsanex.Services;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImagePreviewPage : ContentPage
    {
        public ImagePreviewPage()
        {
            // Creates the controls declared in the XAML; named elements stay null until this runs.
            InitializeComponent();
        }
    }
}
