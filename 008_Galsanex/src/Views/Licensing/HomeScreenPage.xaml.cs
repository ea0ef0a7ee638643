using System;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Licensing
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomeScreenPage : ContentPage
    {
        /// <summary>
        /// No BindingContext is set here; the navigator supplies the HomeScreenViewModel.
        /// </summary>
        public HomeScreenPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A row's ⋮ opens or closes the row's menu, the layout under the row's line.
        /// </summary>
        private void OnMenuClicked(object sender, EventArgs e)
        {
            var menu = ((StackLayout)((Element)sender).Parent.Parent).Children.Last();
            menu.IsVisible = !menu.IsVisible;
        }

        /// <summary>
        /// An item chosen from a row's menu closes the menu.
        /// </summary>
        private void OnMenuItemClicked(object sender, EventArgs e)
        {
            ((View)((Element)sender).Parent).IsVisible = false;
        }
    }
}
