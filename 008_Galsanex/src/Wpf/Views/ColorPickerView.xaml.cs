/*
 * Loads the colour picker XAML and exposes the DataContext typed as ColorPickerViewModel.
 * ViewModel is null when another object is set.
 */
using System.Windows.Controls;
using DorneBex.Core;
using DorneBex.Wpf;
using Galsanex.ViewModel;

namespace Galsanex.Wpf.Views
{
    [AutoView(typeof(ColorPickerViewModel))]
    public partial class ColorPickerView : UserControl, IWinView<ColorPickerViewModel>
    {
        public ColorPickerView()
        {
            InitializeComponent();
        }

        public ColorPickerViewModel ViewModel => DataContext as ColorPickerViewModel;
    }
}
