using System.Windows.Controls;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for IsColoredConfigurationView.xaml
/// </summary>
public partial class IsColoredConfigurationView : UserControl
{
    /// <summary>
    /// Has no code-behind logic; the view is defined in XAML.
    /// </summary>
    public IsColoredConfigurationView()
    {
        InitializeComponent();
    }
}
