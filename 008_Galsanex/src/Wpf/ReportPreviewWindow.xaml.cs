/*
 * Hosts the report preview and sizes it relative to the primary screen. It hands the preview
 * control the in-window page setup lightbox. It trims the ribbon and adds a PDF export button. It
 * also handles the custom window chrome commands. The orientation radio buttons rebuild the
 * previewed report only when its orientation actually changes.
 */
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.DocumentViewer;
using DevExpress.Xpf.Printing;
using DevExpress.XtraReports.UI;

namespace Galsanex.Wpf;

/// <summary>
/// Interaction logic for ReportPreviewWindow.xaml
/// </summary>
public partial class ReportPreviewWindow
{
    private RelayCommand _closePageSetupCommand;

    public ReportPreviewWindow()
    {
        InitializeComponent();
        // Height is 85% of the screen; width is 90% capped at 900, so a 1920 wide screen gives
        // 900.
        Height = SystemParameters.FullPrimaryScreenHeight * 0.85;
        Width = Math.Min(SystemParameters.FullPrimaryScreenWidth * 0.9, 900);
        Loaded += OnLoad;

        // The preview control's PageSetup override shows this lightbox, so it must be assigned
        // before page setup can be opened; it starts hidden.
        ReportPreviewControl.PageSetupLightbox = PageSetupLightbox;
        PageSetupLightbox.Visibility = Visibility.Collapsed;
        DevExpress.Xpf.Core.ThemeManager.SetTheme(PageSetupLightbox, DevExpress.Xpf.Core.Theme.Office2019White);
        // Setting IsChecked in code does not raise Click, so this does not change the report's
        // orientation.
        LandscapeRadio.IsChecked = true;

        ReportPreviewControl.CursorMode = CursorModeType.SelectTool;
        CustomizeRibbon();
    }

    public ReportPreviewControl PreviewControl => ReportPreviewControl;

    public RelayCommand ClosePageSetupCommand => _closePageSetupCommand ??= new RelayCommand(ClosePageSetup);

    /// <summary>
    /// Each RemoveAction hides a ribbon element by name; the InsertAction adds a PDF button that
    /// calls the preview's ExportCommand with parameter "Pdf".
    /// </summary>
    private void CustomizeRibbon()
    {
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "fileGroup" });// Remove print group (with the print button)
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bExportCsv" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bDocumentMap" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bParameters" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bEditingFields" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bPrintDirect" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new RemoveAction { ElementName = "bWatermark" });
        ((CommandProvider)PreviewControl.ActualCommandProvider).RibbonActions.Add(new InsertAction
        {
            ContainerName = "exportGroup",//Pdf and excel
            Element = new BarButtonItem { Content = Galsanex.Wpf.Properties.StringResources.ReportPreview_SavePdf, Hint = "Export PDF", LargeGlyph = DevExpress.Images.ImageResourceCache.Default.GetImage("images/export/exporttopdf_32x32.png").GetImageStream(), CommandParameter = "Pdf", Command = PreviewControl.ExportCommand }
        });
    }

    /// <summary>
    /// A maximized window keeps its size. Otherwise, after 500 ms the width is reset to 95% of the
    /// screen capped at 920; for example, a 1280 wide screen gives 920.
    /// </summary>
    private async void OnLoad(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            return;
        // The size just seems to take itself but under different scenarios varies
        await Task.Delay(500).ConfigureAwait(true);
        Width = Math.Min(SystemParameters.FullPrimaryScreenWidth * 0.95, 920);
    }

    private void ClosePageSetup()
    {
        PageSetupLightbox.Visibility = Visibility.Collapsed;
    }

    private void CloseWindowExecuted(object sender, ExecutedRoutedEventArgs e) => Close();

    /// <summary>
    /// e.Parameter must be a Window, or the cast throws.
    /// </summary>
    private void MinimizeWindowExecuted(object sender, ExecutedRoutedEventArgs e) => SystemCommands.MinimizeWindow((Window)e.Parameter);

    private void MaximizeWindowExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow((Window)e.Parameter);
        else
            SystemCommands.MaximizeWindow((Window)e.Parameter);
    }

    private void OnLandscapeClick(object sender, RoutedEventArgs e)
    {
        // Returns early when no XtraReport is shown or it is already landscape, so the document is
        // rebuilt only on an actual change.
        var rpt = ReportPreviewControl.DocumentSource as XtraReport;
        if (rpt == null || rpt.Landscape)
            return;
        rpt.Landscape = true;
        rpt.CreateDocument(true);
    }

    private void OnPortraitClick(object sender, RoutedEventArgs e)
    {
        var rpt = ReportPreviewControl.DocumentSource as XtraReport;
        if (rpt == null || rpt.Landscape == false)
            return;
        rpt.Landscape = false;
        rpt.CreateDocument(true);
    }
}
