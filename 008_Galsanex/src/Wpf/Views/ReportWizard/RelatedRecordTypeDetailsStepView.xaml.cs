/*
 * Code-behind for the related record type details step view; it only loads XAML.
 */
using System.Windows.Controls;

namespace Galsanex.Wpf.Views.ReportWizard;

public partial class RelatedRecordTypeDetailsStepView : UserControl
{
    public RelatedRecordTypeDetailsStepView()
    {
        InitializeComponent();
    }
}
