/*
 * The text input view: it builds its content from XAML and exposes its DataContext typed as
 * TextInputViewModel.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(TextInputViewModel))]
    public partial class TextInputView : UserControl, IWinView<TextInputViewModel>
    {
        public TextInputView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null while the DataContext is unset or another type.
        /// </summary>
        public TextInputViewModel ViewModel => DataContext as TextInputViewModel;
    }
}
