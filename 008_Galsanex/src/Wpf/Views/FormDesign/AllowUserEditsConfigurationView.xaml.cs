using System.Windows.Controls;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for AllowUserEditsConfigurationView.xaml
/// </summary>
public partial class AllowUserEditsConfigurationView : UserControl
{
    /// <summary>
    /// Has no code-behind logic; the view is defined in XAML.
    /// </summary>
    public AllowUserEditsConfigurationView()
    {
        InitializeComponent();
    }
}
