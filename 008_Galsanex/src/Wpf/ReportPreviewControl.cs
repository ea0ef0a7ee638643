using System.Windows;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports;

namespace Galsanex.Wpf;

public class ReportPreviewControl : DocumentPreviewControl
{
    public Views.LightboxView PageSetupLightbox { get; set; }

    /// <summary>
    /// Page setup shows the in-window page setup lightbox.
    /// </summary>
    protected override void PageSetup()
    {
        PageSetupLightbox.Visibility = Visibility.Visible;
    }
}
