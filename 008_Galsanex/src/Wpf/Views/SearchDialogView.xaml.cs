/*
 * The search dialog's view: it builds its content from XAML and exposes its DataContext typed as
 * SearchDialogViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(SearchDialogViewModel))]
    public partial class SearchDialogView : UserControl, IWinView<SearchDialogViewModel>
    {
        public SearchDialogView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null while the DataContext is unset or holds another type.
        /// </summary>
        public SearchDialogViewModel ViewModel => DataContext as SearchDialogViewModel;
    }
}
