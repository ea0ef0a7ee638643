/*
 * The saved reports view: it builds its content from XAML and exposes its DataContext typed as
 * SavedReportsViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(SavedReportsViewModel))]
    public partial class SavedReportsView : UserControl, IWinView<SavedReportsViewModel>
    {
        public SavedReportsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null while the DataContext is unset or holds another type.
        /// </summary>
        public SavedReportsViewModel ViewModel => DataContext as SavedReportsViewModel;
    }
}
