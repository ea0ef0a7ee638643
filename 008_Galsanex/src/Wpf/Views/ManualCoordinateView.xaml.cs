/*
 * Manual coordinate screen. Its XAML is loaded in the constructor, and ViewModel returns the
 * DataContext cast to ManualCoordinateViewModel, or null.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ManualCoordinateViewModel))]
    public partial class ManualCoordinateView : UserControl, IWinView<ManualCoordinateViewModel>
    {
        public ManualCoordinateView()
        {
            InitializeComponent();
        }

        public ManualCoordinateViewModel ViewModel => DataContext as ManualCoordinateViewModel;
    }
}
