/*
 * Code-behind for a user control that only loads its XAML-defined content.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

public partial class PickListTraitDataView : UserControl
{
    public PickListTraitDataView()
    {
        InitializeComponent();
    }
}
