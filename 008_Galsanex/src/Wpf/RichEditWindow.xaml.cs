/*
 * Rich text editor window that gives its editor keyboard focus once loaded.
 */
using System.Windows;

namespace Galsanex.Wpf;

/// <summary>
/// Interaction logic for RichEditWindow.xaml
/// </summary>
public partial class RichEditWindow
{
    public RichEditWindow()
    {
        InitializeComponent();
        Loaded += OnLoad;
    }

    private void OnLoad(object sender, RoutedEventArgs e)
    {
        RichEdit.Focus();
    }
}
