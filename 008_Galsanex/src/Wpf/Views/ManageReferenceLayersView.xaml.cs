/*
 * Builds the reference layer management screen from XAML. ViewModel exposes its DataContext as the
 * ManageReferenceLayersViewModel from the Map view models, or null otherwise.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ManageReferenceLayersViewModel))]
    public partial class ManageReferenceLayersView : UserControl, IWinView<ManageReferenceLayersViewModel>
    {
        public ManageReferenceLayersView()
        {
            InitializeComponent();
        }

        public ManageReferenceLayersViewModel ViewModel => DataContext as ManageReferenceLayersViewModel;
    }
}
