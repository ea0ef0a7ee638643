using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Popup
{
	public partial class PageView : ContentView
    {
    }
}
