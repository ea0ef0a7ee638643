/*
 * The template designer's view: it builds its content from XAML and exposes its DataContext typed
 * as TemplateDesignerViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(TemplateDesignerViewModel))]
    public partial class TemplateDesignerView : UserControl, IWinView<TemplateDesignerViewModel>
    {
        public TemplateDesignerView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null whenever the DataContext is unset or holds another type.
        /// </summary>
        public TemplateDesignerViewModel ViewModel => DataContext as TemplateDesignerViewModel;
    }
}
