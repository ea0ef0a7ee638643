using System.Windows.Controls;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Interaction logic for ScreenGeometryContextMenu.xaml
/// </summary>
public partial class ScreenGeometryContextMenu : ContextMenu
{
    public ScreenGeometryContextMenu()
    {
        InitializeComponent();
    }
}
