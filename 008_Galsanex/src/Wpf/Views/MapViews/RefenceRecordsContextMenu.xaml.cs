using System.Windows.Controls;

namespace Galsanex.Wpf.Views.MapViews;

/// <summary>
/// Interaction logic for RefenceRecordsContextMenu.xaml
/// </summary>
public partial class RefenceRecordsContextMenu : ContextMenu
{
    public RefenceRecordsContextMenu()
    {
        InitializeComponent();
    }
}
