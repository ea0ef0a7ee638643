/*
 * Code-behind for a content view whose layout comes from XAML; the constructor only loads that
 * compiled markup.
 */
using System.ComponentModel;
using NLog;
using Galsanex.Model;
using Galsanex.ViewModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    [DesignTimeVisible(false)]
    public partial class AssetView : ContentView
    {

        public AssetView()
        {
            InitializeComponent();
        }

    }
}
