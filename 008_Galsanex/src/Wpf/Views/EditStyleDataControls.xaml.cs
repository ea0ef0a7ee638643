/*
 * Code-behind that only loads this control's XAML content.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

public partial class EditStyleDataControls : UserControl
{
    public EditStyleDataControls()
    {
        InitializeComponent();
    }
}
