using System.Drawing;
using Color = System.Drawing.Color;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DevExpress.XtraReports.UI;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.ViewModel;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.Wpf.Properties;
using Galsanex.Wpf.Views;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using UIElement = System.Windows.UIElement;
using FrameworkElement = System.Windows.FrameworkElement;

namespace Galsanex.Wpf;

/// <summary>
/// The report's layout (title, summary table, related data header, page number) and the builders
/// the other parts call: tables or lists per record type, the summary and related data tables, the
/// page setup from the report wizard, the map band and the record image tables. Sizes are in report
/// units (hundredths of an inch).
/// </summary>
public partial class ReportHistorical
{
    /// <summary>The overlays below the map that are drawn onto the map image.</summary>
    [Flags]
    private enum MapLabelBottomFlags
    {
        None = 0,
        MapScaleAndLogo = 1,
        UserDescription = 2,
    }

    private const float PageMargin = 50;
    private const float ColumnMinWidth = 80;
    private const float RowHeight = 25;
    private const float ImageHeight = 200;
    private const int ImagesPerRow = 3;

    // Four letter widths at most, however wide a table is.
    private readonly int _maximumPageGrowWidth = 3400;
    private List<XRControl> _tables = [];
    private readonly List<(XRTable Table, ReportTableData Data)> _imageTables = [];
    private IList<ReportTableData>? _reportData;
    private PageSetupStep? _pageSetup;
    private Image? _mapImage;

    private readonly DetailBand Detail;
    private readonly XRLabel ReportNameLabel;
    private readonly XRTable SummaryTable;
    private readonly XRTableRow SummaryRow;
    private readonly XRTableCell SummaryHeader;
    private readonly XRTableCell SummaryValue;
    private readonly XRLabel RelatedDataHeader;
    private readonly XRPageInfo xrPageInfo2;

    public ReportHistorical()
    {
        ReportNameLabel = new XRLabel { Name = nameof(ReportNameLabel), HeightF = 40, WidthF = AvailablePageWidth, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft };
        SummaryHeader = new XRTableCell { Name = nameof(SummaryHeader), WidthF = AvailablePageWidth / 3, HeightF = RowHeight };
        SummaryValue = new XRTableCell { Name = nameof(SummaryValue), WidthF = AvailablePageWidth * 2 / 3, HeightF = RowHeight };
        SummaryRow = new XRTableRow { Name = nameof(SummaryRow), WidthF = AvailablePageWidth, HeightF = RowHeight };
        SummaryRow.Controls.Add(SummaryHeader);
        SummaryRow.Controls.Add(SummaryValue);
        SummaryTable = new XRTable { Name = nameof(SummaryTable), WidthF = AvailablePageWidth, HeightF = RowHeight, LocationF = new PointF(0, ReportNameLabel.HeightF) };
        SummaryTable.Controls.Add(SummaryRow);
        RelatedDataHeader = new XRLabel { Name = nameof(RelatedDataHeader), Text = StringResources.Report_RelatedData, HeightF = 30, WidthF = AvailablePageWidth, LocationF = new PointF(0, ReportNameLabel.HeightF + SummaryTable.HeightF) };

        Detail = new DetailBand { Name = nameof(Detail), HeightF = ReportNameLabel.HeightF + SummaryTable.HeightF + RelatedDataHeader.HeightF };
        Detail.Controls.Add(ReportNameLabel);
        Detail.Controls.Add(SummaryTable);
        Detail.Controls.Add(RelatedDataHeader);

        xrPageInfo2 = new XRPageInfo { Name = nameof(xrPageInfo2), WidthF = 100, HeightF = RowHeight, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleRight };
        var footer = new PageFooterBand { HeightF = RowHeight };
        footer.Controls.Add(xrPageInfo2);

        Bands.Add(Detail);
        Bands.Add(footer);
    }

    /// <summary>The layout chosen in the report wizard; Auto where no page setup was given.</summary>
    private PdfLayout RequestedLayout => _pageSetup?.LayoutType ?? PdfLayout.Auto;

    private float AvailablePageWidth => PageWidth - 2 * PageMargin;

    /// <summary>Builds the report from the generator's data, with the map when asked for.</summary>
    public async Task Load(IReportDataGenerator generator, bool includeMap, ProgressMessage msg)
    {
        if (generator.ReportMetaData is { } metaData)
        {
            InvalidatePageSetup(metaData);
        }

        await RenderReportPdfImages(generator, includeMap, msg);
    }

    private bool CanFitAsTableColumns(ReportTableData table) => CanFitAsTableColumns(table, out _);

    /// <summary>Every column needs its minimum width times its weight.</summary>
    private bool CanFitAsTableColumns(ReportTableData table, out float reqWidth)
    {
        reqWidth = table.TableHeader.Sum(h => ColumnMinWidth * (float)Math.Max(1d, h.Weight));
        return reqWidth <= AvailablePageWidth;
    }

    /// <summary>
    /// The record rows as a table (columns sized by weight) and, with images, an empty table that
    /// LoadImageTables fills with the records' images.
    /// </summary>
    private (XRTable? reportTable, XRTable? imagesTable) CreateReportTable(ReportTableData table, bool includeImages)
    {
        if (table.TableHeader.Count == 0)
        {
            return (null, null);
        }

        var totalWeight = table.TableHeader.Sum(h => Math.Max(1d, h.Weight));
        var reportTable = new XRTable { WidthF = AvailablePageWidth };
        foreach (var row in table.RowData)
        {
            var tableRow = new XRTableRow { WidthF = AvailablePageWidth, HeightF = RowHeight };
            foreach (var header in table.TableHeader)
            {
                tableRow.Controls.Add(new XRTableCell
                {
                    Text = row[header] ?? string.Empty,
                    WidthF = (float)(AvailablePageWidth * Math.Max(1d, header.Weight) / totalWeight),
                    HeightF = RowHeight,
                });
            }

            reportTable.Controls.Add(tableRow);
        }

        reportTable.HeightF = RowHeight * table.RowData.Count;
        return (reportTable, includeImages ? CreateImagesTable(table) : null);
    }

    private XRTable CreateImagesTable(ReportTableData table)
    {
        var imagesTable = new XRTable { WidthF = AvailablePageWidth };
        _imageTables.Add((imagesTable, table));
        return imagesTable;
    }

    /// <summary>
    /// The record rows one after the other, each as "column: value" lines, for tables too wide for
    /// the page.
    /// </summary>
    private Task CreateReportList(ReportTableData table, bool includeImages)
    {
        var list = new DetailReportBand { PageBreak = PageBreak.BeforeBandExceptFirstEntry };
        var header = new GroupHeaderBand { RepeatEveryPage = true };
        var description = CreateTableDescription(table.TableType.Name);
        header.Controls.Add(description);
        header.HeightF = description.HeightF;
        list.Bands.Add(header);

        foreach (var row in table.RowData)
        {
            var body = new DetailBand { KeepTogether = true };
            var rowTable = new XRTable { WidthF = AvailablePageWidth };
            foreach (var column in table.TableHeader)
            {
                var line = new XRTableRow { WidthF = AvailablePageWidth, HeightF = RowHeight };
                line.Controls.Add(new XRTableCell { Text = column.Text, WidthF = AvailablePageWidth / 3, HeightF = RowHeight });
                line.Controls.Add(new XRTableCell { Text = row[column] ?? string.Empty, WidthF = AvailablePageWidth * 2 / 3, HeightF = RowHeight });
                rowTable.Controls.Add(line);
            }

            rowTable.HeightF = RowHeight * table.TableHeader.Count;
            body.Controls.Add(rowTable);
            body.HeightF = rowTable.HeightF + RowHeight;
            list.Bands.Add(body);
        }

        Bands.Add(list);

        if (includeImages)
        {
            var imgBody = new DetailBand();
            imgBody.Controls.Add(CreateImagesTable(table));
            Bands.Add(new DetailReportBand { PageBreak = PageBreak.None, Bands = { imgBody } });
        }

        return Task.CompletedTask;
    }

    /// <summary>The title line of a record type's table.</summary>
    private XRLabel CreateTableDescription(string name)
    {
        return new XRLabel { Text = name, WidthF = AvailablePageWidth, HeightF = 30, TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft };
    }

    /// <summary>The column header row, in the record type's colour where it has one.</summary>
    private XRTableRow CreateTableHeader(IReadOnlyList<RecordDataColumnHeader> header, string? color)
    {
        var totalWeight = header.Sum(h => Math.Max(1d, h.Weight));
        var row = new XRTableRow { WidthF = AvailablePageWidth, HeightF = RowHeight };
        if (color is not null)
        {
            row.BackColor = ColorTranslator.FromHtml(color);
            row.ForeColor = Color.White;
        }

        foreach (var column in header)
        {
            row.Controls.Add(new XRTableCell
            {
                Text = column.Text,
                WidthF = (float)(AvailablePageWidth * Math.Max(1d, column.Weight) / totalWeight),
                HeightF = RowHeight,
                BackColor = row.BackColor,
                ForeColor = row.ForeColor,
            });
        }

        return row;
    }

    /// <summary>
    /// One name/value table per related summary (the generator's secondary data) under the related
    /// data header; without any, the header goes.
    /// </summary>
    private async Task LoadRelatedDataTables(IReportDataGenerator data)
    {
        var related = await data.GetSecondaryData();
        if (related is not { Length: > 0 })
        {
            RemoveSecondaryRelatedDataControls();
            return;
        }

        var top = RelatedDataHeader.LocationF.Y + RelatedDataHeader.HeightF;
        foreach (var summaryData in related)
        {
            var lines = await summaryData.GetSummaryData();
            var title = CreateTableDescription(summaryData.Name);
            title.LocationF = new PointF(0, top);
            Detail.Controls.Add(title);
            top += title.HeightF;

            var row = new XRTableRow();
            var header = new XRTableCell { WidthF = AvailablePageWidth / 3, HeightF = RowHeight };
            var value = new XRTableCell { WidthF = AvailablePageWidth * 2 / 3, HeightF = RowHeight };
            row.Controls.Add(header);
            row.Controls.Add(value);
            var table = new XRTable { WidthF = AvailablePageWidth, LocationF = new PointF(0, top) };
            table.Controls.Add(row);
            Detail.Controls.Add(table);
            await CreateSummaryTable(lines, row, header, value, table);
            top += table.HeightF;
        }

        Detail.HeightF = Math.Max(Detail.HeightF, top);
    }

    /// <summary>
    /// Fills the table with one row per field, copied from the template row (name cell, value
    /// cell); the template row itself is removed.
    /// </summary>
    private async Task CreateSummaryTable(IList<ITraitDataRenderer>? summary, XRTableRow row, XRTableCell header, XRTableCell value, XRTable table)
    {
        if (summary is null)
        {
            return;
        }

        table.Controls.Remove(row);
        foreach (var renderer in summary)
        {
            if (!renderer.IsLoaded)
            {
                await renderer.LoadAsync();
            }

            var line = new XRTableRow { WidthF = row.WidthF, HeightF = row.HeightF };
            line.Controls.Add(new XRTableCell { Text = renderer.TraitName, WidthF = header.WidthF, HeightF = header.HeightF, BackColor = header.BackColor, ForeColor = header.ForeColor });
            line.Controls.Add(new XRTableCell { Text = renderer.DisplayValue, WidthF = value.WidthF, HeightF = value.HeightF, BackColor = value.BackColor, ForeColor = value.ForeColor });
            table.Controls.Add(line);
        }

        table.HeightF = RowHeight * summary.Count;
    }

    private void RemoveSecondaryRelatedDataControls()
    {
        Detail.Controls.Remove(RelatedDataHeader);
        RelatedDataHeader.Visible = false;
        Detail.HeightF = ReportNameLabel.HeightF + SummaryTable.HeightF;
    }

    /// <summary>
    /// Applies the report wizard's page setup (kept under "PageSetupStep"): paper size and
    /// orientation. Sizes the report has no paper kind for are set as custom sizes.
    /// </summary>
    private void InvalidatePageSetup(Dictionary<string, object> metaData)
    {
        if (!metaData.TryGetValue(nameof(PageSetupStep), out var value) || value is not PageSetupStep pageSetup)
        {
            return;
        }

        _pageSetup = pageSetup;
        var (kind, width, height) = pageSetup.SelectedPaperSize?.Key switch
        {
            PageSizes.Ledger => (DevExpress.Drawing.Printing.DXPaperKind.Custom, 1100, 1700),
            PageSizes.CSheet => (DevExpress.Drawing.Printing.DXPaperKind.Custom, 1700, 2200),
            PageSizes.DSheet => (DevExpress.Drawing.Printing.DXPaperKind.Custom, 2200, 3400),
            PageSizes.ESheet => (DevExpress.Drawing.Printing.DXPaperKind.Custom, 3400, 4400),
            PageSizes.A2 => (DevExpress.Drawing.Printing.DXPaperKind.Custom, 1654, 2339),
            _ => (DevExpress.Drawing.Printing.DXPaperKind.Letter, 850, 1100),
        };
        PaperKind = kind;
        Landscape = pageSetup.IsLandscape;
        PageWidth = Landscape ? height : width;
        PageHeight = Landscape ? width : height;
    }

    /// <summary>The (still empty) band the map image goes into, placed after the summary.</summary>
    private DetailReportBand CreateMapBand()
    {
        var map = new DetailReportBand { PageBreak = PageBreak.BeforeBandExceptFirstEntry };
        Bands.Insert(Bands.IndexOf(Detail) + 1, map);
        return map;
    }

    /// <summary>
    /// Renders the map view the report was asked from (kept under "MapView") to fit the page and
    /// puts the image into the map band; without a map view the band goes.
    /// </summary>
    private async Task AddMapBand(DetailReportBand map, IReportDataGenerator data, ProgressMessage msg)
    {
        if (data.ReportMetaData?.TryGetValue("MapView", out var value) != true || value is not Views.MapView mapView)
        {
            App.Logger.LogWarning("No map view to render for report {Name}", data.ReportName);
            Bands.Remove(map);
            return;
        }

        var mapWidth = AvailablePageWidth;
        var mapHeight = PageHeight - 2 * PageMargin - ReportNameLabel.HeightF;
        await LoadImageAsync(msg, mapView, mapWidth, mapHeight);
        if (_mapImage is null)
        {
            Bands.Remove(map);
            return;
        }

        var body = new DetailBand { HeightF = mapHeight };
        body.Controls.Add(new XRPictureBox { Image = _mapImage, WidthF = mapWidth, HeightF = mapHeight });
        map.Bands.Add(body);
    }

    /// <summary>
    /// Fills the images tables with the records' images, a few to a row, in record order; a table
    /// left without images is removed.
    /// </summary>
    private async Task LoadImageTables(ProgressMessage msg)
    {
        var imageWidth = AvailablePageWidth / ImagesPerRow;
        foreach (var (table, data) in _imageTables)
        {
            XRTableRow? row = null;
            foreach (var record in data.RowData)
            {
                foreach (var (imageData, fileName) in await record.FetchImages())
                {
                    if (row is null || row.Controls.Count == ImagesPerRow)
                    {
                        row = new XRTableRow { WidthF = AvailablePageWidth, HeightF = ImageHeight };
                        table.Controls.Add(row);
                    }

                    var cell = new XRTableCell { Text = fileName, WidthF = imageWidth, HeightF = ImageHeight };
                    cell.Controls.Add(new XRPictureBox { Image = Image.FromStream(new MemoryStream(imageData)), WidthF = imageWidth, HeightF = ImageHeight });
                    row.Controls.Add(cell);
                }
            }

            table.HeightF = ImageHeight * table.Controls.Count;
            if (table.Controls.Count == 0)
            {
                table.Parent?.Controls.Remove(table);
            }
        }
    }

    private Task<Image> ToImage(UIElement element, Size size, int targetDpi, Func<Task>? beforeRender = null,
        Func<IReadOnlyList<(BitmapSource Image, Rect Bounds)>?>? overlayProvider = null)
    {
        return DataControlToImage(element, size, targetDpi, beforeRender, overlayProvider);
    }

    /// <summary>
    /// Snapshots of the map view's overlays chosen by <paramref name="bottomOverlays"/> (map scale,
    /// user description), at most <paramref name="maxOverlays"/>, with their bounds on the map.
    /// </summary>
    private static IReadOnlyList<(BitmapSource Image, Rect Bounds)>? FindOverlaysOnTop(FrameworkElement map, int maxOverlays, int bottomOverlays)
    {
        var mapView = FindMapView(map);
        if (mapView is null)
        {
            return null;
        }

        var elements = new List<FrameworkElement>();
        if ((bottomOverlays & (int)MapLabelBottomFlags.MapScaleAndLogo) != 0)
        {
            elements.Add(mapView.MapScale);
        }

        if ((bottomOverlays & (int)MapLabelBottomFlags.UserDescription) != 0
            && VisualTreeHelper.GetParent(mapView.DescriptionTextBlock) is FrameworkElement description)
        {
            elements.Add(description);
        }

        var overlays = new List<(BitmapSource Image, Rect Bounds)>();
        foreach (var element in elements.Where(e => e.IsVisible && e.ActualWidth > 0 && e.ActualHeight > 0).Take(maxOverlays))
        {
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(element.ActualWidth), (int)Math.Ceiling(element.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(element);
            bitmap.Freeze();
            overlays.Add((bitmap, element.GetBounds(map)));
        }

        return overlays;
    }

    private static Views.MapView? FindMapView(System.Windows.DependencyObject element)
    {
        for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is Views.MapView mapView)
            {
                return mapView;
            }
        }

        return null;
    }
}
