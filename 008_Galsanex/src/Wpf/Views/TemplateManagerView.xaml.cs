/*
 * The template manager's view: it builds its content from XAML and exposes its DataContext typed
 * as TemplateManagerViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(TemplateManagerViewModel))]
    public partial class TemplateManagerView : UserControl, IWinView<TemplateManagerViewModel>
    {
        public TemplateManagerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null while the DataContext is unset or holds another type.
        /// </summary>
        public TemplateManagerViewModel ViewModel => DataContext as TemplateManagerViewModel;
    }
}
