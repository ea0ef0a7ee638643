/*
 * Column selector screen. InitializeComponent builds it from XAML, and ViewModel casts the
 * DataContext to ColumnSelectorViewModel, giving null for any other type.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ColumnSelectorViewModel))]
    public partial class ColumnSelectorView : UserControl, IWinView<ColumnSelectorViewModel>
    {
        public ColumnSelectorView()
        {
            InitializeComponent();
        }

        public ColumnSelectorViewModel ViewModel => DataContext as ColumnSelectorViewModel;
    }
}
