using System.Windows.Controls;

namespace Galsanex.Wpf.Views.Filtering;

/// <summary>
/// Interaction logic for CreateFilterControl.xaml
/// </summary>
public partial class CreateFilterControl : UserControl
{
    /// <summary>
    /// Light Contsructor
    /// </summary>
    public CreateFilterControl()
    {
        // Content and bindings come entirely from the XAML.
        InitializeComponent();
    }
}
