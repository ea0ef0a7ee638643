/*
 * Code-behind for the report overview step view, which only loads its XAML markup.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.ReportWizard;

public partial class ReportOverviewStepView : UserControl
{
    public ReportOverviewStepView()
    {
        InitializeComponent();
    }
}
