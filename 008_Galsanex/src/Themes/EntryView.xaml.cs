/*
 * A resource dictionary whose entries come from its paired, build-time compiled XAML.
 */
using NLog;

using Xamarin.CommunityToolkit.UI.Views;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Shapes;

namespace Galsanex.Themes
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EntryView : ResourceDictionary
    {
        public EntryView()
        {
            // Loads the XAML-declared entries into this dictionary during construction.
            InitializeComponent();
        }
    }
}
