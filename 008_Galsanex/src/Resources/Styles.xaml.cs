using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Themes
{
    /// <summary>
    /// The app's styles dictionary (Styles.xaml), merged into App's resources as an instance: the keys of a dictionary
    /// merged by Source are not found by the Resources[key] indexer the code uses. Compiled XAML reports markup errors at build time.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Styles : ResourceDictionary
    {
        public Styles()
        {
            InitializeComponent();
        }
    }
}
