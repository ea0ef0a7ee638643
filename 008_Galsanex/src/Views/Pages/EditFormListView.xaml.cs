using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Galsanex.Views.Pages
{
    /// <summary>
    /// The trait rows of one tab of the record type editor; the TabView hands in the EditRecordTypeTab
    /// as binding context.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class EditFormListView : ContentView
    {
        public EditFormListView()
        {
            InitializeComponent();
        }
    }
}
