using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateDesignerPage : ContentPage
    {
        public TemplateDesignerPage()
        {
            InitializeComponent();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Re-lays out the children after every size change, so the layout follows the new
            // bounds.
            UpdateChildrenLayout();
        }
    }
}
