/*
 * Popup page that centers its Popup element when wider than 640 units and stretches it across the
 * page otherwise.
 */
using System;
using Galsanex.Views.Controls;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TraitFilterEditorPage : Rg.Plugins.Popup.Pages.PopupPage
    {
        public TraitFilterEditorPage()
        {
            InitializeComponent();
        }

        private void OnSizeChanged(object sender, EventArgs e)
        {
            // A width of exactly 640 is not above the limit, so it falls through to fill.
            if (this.Width > 640)
            {
                this.Popup.HorizontalOptions = LayoutOptions.CenterAndExpand;
                return;
            }

            this.Popup.HorizontalOptions = LayoutOptions.FillAndExpand;
        }
    }
}
