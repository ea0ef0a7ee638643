/*
 * Code-behind for a Xamarin.Forms content view whose XAML layout is compiled at build time.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class CascadingSelectionItemView : ContentView
    {
        #region Constructors

        public CascadingSelectionItemView()
        {
            // Builds the XAML-defined content; named elements stay unset until this call returns.
            InitializeComponent();
        }

        #endregion
    }
}
