/*
 * The record feed's view: it builds its content from XAML and exposes its DataContext typed as
 * RecordFeedViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(RecordFeedViewModel))]
    public partial class RecordFeedView : UserControl, IWinView<RecordFeedViewModel>
    {
        public RecordFeedView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null while the DataContext is unset or of another type.
        /// </summary>
        public RecordFeedViewModel ViewModel => DataContext as RecordFeedViewModel;
    }
}
