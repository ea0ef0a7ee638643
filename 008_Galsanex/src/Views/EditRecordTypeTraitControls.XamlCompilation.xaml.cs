using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Galsanex.ViewModel.RecordTypeDesign;
using Galsanex.ViewModel;
using Galsanex.Views.Controls;
using Galsanex.Properties;
using Galsanex.ViewModel.Storage;
using GalaSoft.MvvmLight.Command;

namespace Galsanex.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class EditRecordTypeTraitControls : ContentView
	{ }
}
