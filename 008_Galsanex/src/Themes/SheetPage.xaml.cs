using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Themes
{
    /// <summary>
    /// The sheet pages' style and control template (SheetPage.xaml), merged into App's resources as an instance,
    /// as Styles and Colors are.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SheetPage : ResourceDictionary
    {
        public SheetPage()
        {
            InitializeComponent();
        }
    }
}
