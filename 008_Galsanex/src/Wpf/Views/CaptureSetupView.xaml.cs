/*
 * Code-behind for the capture setup screen. The constructor loads its XAML, and ViewModel gives
 * the DataContext as a CaptureSetupViewModel, or null when it is anything else.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(CaptureSetupViewModel))]
    public partial class CaptureSetupView : UserControl, IWinView<CaptureSetupViewModel>
    {
        public CaptureSetupView()
        {
            InitializeComponent();
        }

        public CaptureSetupViewModel ViewModel => DataContext as CaptureSetupViewModel;
    }
}
