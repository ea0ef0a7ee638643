using Galsanex.ViewModel;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditRecordTypePage : ContentPage
    {
        public EditRecordTypePage()
        {
            this.InitializeComponent();
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            // Re-runs child layout after each size change so the tabs and the bottom button fit
            // the new size.
            this.UpdateChildrenLayout();
        }

        public EditRecordTypeViewModel ViewModel { get; private set; }

        protected override void OnBindingContextChanged()
        {
            // Null when the binding context is any other type. Set before the bindings run: the
            // tab view's first selection, made when its tabs bind, is handed to it.
            this.ViewModel = this.BindingContext as EditRecordTypeViewModel;

            base.OnBindingContextChanged();
        }

        private void OnSelectedTabChanged(object sender, TabSelectionChangedEventArgs e)
        {
            // TabView positions index SelectableTabs in order, so the list and the tabs must stay
            // aligned; this throws if ViewModel is null.
            this.ViewModel.SelectedTab = this.ViewModel.SelectableTabs[e.NewPosition];
        }
    }
}
