using System.Windows.Controls;

namespace Galsanex.Wpf.Views.ReportWizard;

/// <summary>
/// Interaction logic for StartReportWizardView.xaml
/// </summary>
public partial class StartReportWizardView : UserControl
{
    /// <summary>
    /// Markup and code-behind are generated from the matching XAML file, so InitializeComponent
    /// must stay the first call.
    /// </summary>
    public StartReportWizardView ()
    {
        InitializeComponent();
    }
}
