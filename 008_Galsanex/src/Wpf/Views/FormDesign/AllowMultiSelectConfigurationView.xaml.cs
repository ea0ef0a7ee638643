using System.Windows.Controls;

namespace Galsanex.Wpf.Views.FormDesign;

/// <summary>
/// Interaction logic for AllowMultiSelectConfigurationView.xaml
/// </summary>
public partial class AllowMultiSelectConfigurationView : UserControl
{
    /// <summary>
    /// Has no code-behind logic; the view is defined in XAML.
    /// </summary>
    public AllowMultiSelectConfigurationView()
    {
        InitializeComponent();
    }
}
