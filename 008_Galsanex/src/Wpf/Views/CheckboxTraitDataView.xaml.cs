using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

/// <summary>
/// Input of a multi-select list field: one check box per selectable value.
/// </summary>
public partial class CheckboxTraitDataView : UserControl
{
    public CheckboxTraitDataView()
    {
        InitializeComponent();
    }
}
