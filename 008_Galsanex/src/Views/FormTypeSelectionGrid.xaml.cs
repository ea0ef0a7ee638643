/*
 * Code-behind for a XAML-compiled view; the constructor only loads the markup through
 * InitializeComponent and holds no other logic or state.
 */
using System.Reactive.Linq;
using Galsanex.Model;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FormTypeSelectionGrid : ContentView
    {
        public FormTypeSelectionGrid()
        {
            InitializeComponent();
        }
    }
}
