/*
 * Builds the template designer page, binding it to the given project hierarchy view model before
 * loading its compiled XAML.
 */
using Galsanex.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TemplateDesignerPage : ContentPage
    {
        public TemplateDesignerPage(ProjectHierarchyViewModel projectHierarchyViewModel)
        {
            // Set before InitializeComponent so XAML bindings resolve against this view model once
            // elements are created.
            BindingContext = projectHierarchyViewModel;
            InitializeComponent();
        }
    }
}
