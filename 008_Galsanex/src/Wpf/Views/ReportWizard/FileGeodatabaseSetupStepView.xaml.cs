/*
 * Wizard step control; the constructor only builds the content declared in XAML.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.ReportWizard;

public partial class FileGeodatabaseSetupStepView : UserControl
{
    public FileGeodatabaseSetupStepView() => InitializeComponent();
}
