/*
 * Code-behind for a user control that only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views;

public partial class ImportProgressView : UserControl
{
    public ImportProgressView()
    {
        InitializeComponent();
    }
}
