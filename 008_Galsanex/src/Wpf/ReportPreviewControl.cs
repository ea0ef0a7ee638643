using System.Windows;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports;

namespace Galsanex.Wpf;

public class ReportPreviewControl : DocumentPreviewControl
{
    public Views.LightboxView PageSetupLightbox { get; set; }

    /// <summary>
    /// Page setup opens the print preview for the current document, which must implement IReport or
    /// the cast throws.
    /// </summary>
    protected override void PageSetup()
    {
        PrintHelper.ShowPrintPreview(this, (IReport)DocumentSource);
    }
}
