using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Input of a yes/no field: a Yes and a No button, the chosen one shown pressed.
/// </summary>
public partial class BoolTraitDataView : UserControl
{
    public BoolTraitDataView()
    {
        InitializeComponent();
    }
}
