/*
 * Constructs the page, whose XAML is compiled at build time rather than parsed at runtime.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateDesignerPage
    {
        public TemplateDesignerPage()
        {
            // Builds the controls declared in the XAML; the page has no content until this runs.
            InitializeComponent();
        }
    }
}
