/*
 * Declares a Grid subclass whose empty constructor adds nothing to Grid's defaults.
 */
using Xamarin.Forms;

namespace Galsanex.Views.Pages
{
    public class TabItemView : Grid
    {
        public TabItemView()
        {
        }
    }
}
