/*
 * A Xamarin.Forms content view whose layout is loaded from its compiled XAML.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProjectSettingsIcon : ContentView
    {
        public ProjectSettingsIcon ()
        {
            InitializeComponent ();
        }
    }
}
