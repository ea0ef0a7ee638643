using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

/// <summary>
/// The panel that slides in over the map for the selected record geometry: its record details and
/// the record's map actions.
/// </summary>
public partial class RecordGeometryPopUpView : UserControl
{
    public RecordGeometryPopUpView()
    {
        InitializeComponent();
    }
}
