/*
 * Builds the body of a PDF report from a report data generator. RenderReportPdfImages reads the
 * report metadata, fills or removes the summary panel and title banner, and fetches the data
 * tables. For each table with rows it calls CreateReportBand, which adds a detail band with a
 * repeating header and either a column table or a list layout. Tables, headers and image tables
 * are collected in _tables so their widths can be set together once every band exists, because a
 * band may have widened the page. The map band is created before the tables, filled after them,
 * and record images are loaded last. DataControlToImage snapshots a WPF element into a bitmap,
 * optionally drawing overlay images on top of it.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using DevExpress.XtraReports.UI;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using Galsanex.Data.Export;
using Galsanex.ViewModel.ReportWizard;
using Galsanex.ViewModel.TraitDataValues; using Galsanex.ViewModel;
using Galsanex.Wpf.Properties;
using Rect = System.Windows.Rect;
using Size = System.Windows.Size;
using UIElement = System.Windows.UIElement;

namespace Galsanex.Wpf;

/// <summary>
/// A base data collection report that can generate multiple tables with images and optional map.
/// </summary>
public partial class ReportHistorical : XtraReport
{
    private async Task CreateReportBand(ReportTableData table, bool includeImages = false)
    {
        var list = table.RowData;
        if (list is not {Count: > 0}) return;

        // The list layout is used when it is requested, or when the layout is Auto and the columns
        // don't fit; CreateReportList then handles the table and no table band is built here.
        if (RequestedLayout == PdfLayout.List || (RequestedLayout == PdfLayout.Auto && !CanFitAsTableColumns(table)))
        {
            await CreateReportList(table, includeImages);
            return;
        }

        var (reportTable, imagesTable) = CreateReportTable(table, includeImages);
        // CreateReportTable may return no table, and then nothing is added for this data.
        if (reportTable is null) return;

        //if the table cannot fit the data don't try to cut it.
        if (!CanFitAsTableColumns(table, out var reqWidth))
        {
            App.Logger.LogWarning($"Growing page size from {PageWidth} to fit columns in {table.TableType.Name} data table");
            PaperKind = DevExpress.Drawing.Printing.DXPaperKind.Custom;
            var pageRatio = PageHeight / (float) PageWidth;
            // Width grows to at most twice its size, limited by the required width and
            // _maximumPageGrowWidth, and height keeps the old ratio: 850x1100 with reqWidth 1400
            // gives width min(1700, 1400) = 1400 (if the cap allows) and height 1.294 × 1400 ≈
            // 1812.
            PageWidth = Math.Min(_maximumPageGrowWidth, Convert.ToInt32(Math.Min(2 * PageWidth, reqWidth)));
            PageHeight = Convert.ToInt32(pageRatio * PageWidth);
            App.Logger.LogWarning($"User is exporting table layout that cannot fit. New page size {PageWidth}x{PageHeight}");
        }

        // Registered so RenderReportPdfImages can reset its width after all bands are built.
        _tables.Add(reportTable);

        // Each table starts a new page except the first, and KeepTogether asks the engine not to
        // split the band.
        var dr = new DetailReportBand
        {
            PageBreak = PageBreak.BeforeBandExceptFirstEntry,
            KeepTogether = true
        };
        Bands.Add(dr);

        // The header repeats on every page, so the title and column headers show again on
        // continuation pages.
        var gHeader = new GroupHeaderBand
        {
            RepeatEveryPage = true
        };
        var gBody = new DetailBand();

        // Create _Icon_ & _Title_ for each type of data summarized
        var description = CreateTableDescription(table.TableType.Name);
        description.Location = new Point(0, 2);
        gHeader.Controls.Add(description);

        var th = CreateTableHeader(table.TableHeader, table.TableType?.Color);
        th.HeightF = 40;
        th.TextAlignment = DevExpress.XtraPrinting.TextAlignment.MiddleLeft;
        var trh = new XRTable {WidthF = AvailablePageWidth};
        trh.Controls.Add(th);
        gHeader.Controls.Add(trh);
        gHeader.HeightF = description.HeightF;

        // The column header row sits just below the description, at its height plus its 2-unit Y
        // offset.
        trh.LocationF = new PointF(0f, description.HeightF + description.LocationF.Y);

        //store the table header for formatting
        _tables.Add(trh);

        gBody.Controls.Add(reportTable);
        dr.Bands.Add(gHeader);
        dr.Bands.Add(gBody);

        //generate and add images table
        if (imagesTable is not null)
        {
            var imgBody = new DetailBand();
            imgBody.Controls.Add(imagesTable);
            _tables.Add(imagesTable);

            //first dr does not need a page break.
            dr.PageBreak = PageBreak.None;
            // The images get their own detail band placed right after the table band, breaking to
            // a new page unless it is the first entry.
            Bands.Add(new DetailReportBand
            {
                PageBreak = PageBreak.BeforeBandExceptFirstEntry,
                Bands = {imgBody}
            });
        }
    }

    private async Task RenderReportPdfImages(IReportDataGenerator data, bool includeMap, ProgressMessage msg)
    {
        var dataOnly = false;
        // A true MapOnly value skips related tables and the summary, limits the fetch, and builds
        // no table bands, leaving room for the map alone.
        if (data.ReportMetaData?.ContainsKey("MapOnly") ?? false)
        {
            dataOnly = Convert.ToBoolean(data.ReportMetaData["MapOnly"]);
        }
        
        IList<ITraitDataRenderer>? summary = null;
        if (!dataOnly)
        {
            await LoadRelatedDataTables(data);

            if (await data.GetPrimaryData() is { } summaryData)
            {
                //generate summary image and add to the detail band
                summary = await summaryData.GetSummaryData(true);
            }

            // Called even when no primary data was found, so summary may still be null here.
            await CreateSummaryTable(summary, SummaryRow, SummaryHeader, SummaryValue, SummaryTable);
        }
        else
        {
            RemoveSecondaryRelatedDataControls();
        }

        // The summary panel is also dropped when extras are off, even if summary data exists.
        if (summary is null || !data.IncludeExtras)
        {
            //removes the summary panel if no summary data was found (filtered out lines)
            Detail.Controls.Remove(SummaryTable);
            //verify we dont just have a header & that the related data header is missing
            if (RelatedDataHeader.Parent is null && !RelatedDataHeader.Visible)
            {
                Detail.HeightF = ReportNameLabel.HeightF;
            }
        }

        // Report Title
        ReportNameLabel.Text = data.ReportName;
        //apply a banner color
        if (data.ReportColor is not null)
        {
            ReportNameLabel.BackColor = ColorTranslator.FromHtml(data.ReportColor);
            ReportNameLabel.ForeColor = Color.White;
        }

        //remove the title bar if we are just exporting a map and have no data
        if (includeMap && (summary is null || summary.Count == 0))
        {
            ReportNameLabel.Visible = false;
            Detail.Controls.Remove(ReportNameLabel);
            Detail.HeightF = Math.Max(0, Detail.HeightF - ReportNameLabel.HeightF);
        }

        msg.Status = StringResources.Report_FetchingDataTables;
        App.Logger.LogDebug("Fetching report data");

        // Now print summary data breakdown by type
        var tables = await data.FetchData(dataOnly ? 1 : null).ToListAsync();
        var tableData = tables;
        var showData = tableData?.Count > 0;

        // With no tables the page setup is still applied from metadata, but the map, tables, page
        // info and images are all skipped.
        if (!showData)
        {
            App.Logger.LogWarning($"No data found to report: {data.ReportName}");
            if (data.ReportMetaData is {} reportMetaData)
            {
                InvalidatePageSetup(reportMetaData);
            }
            return;
        }

        _reportData = tableData;

        DetailReportBand? map = null;
        if (includeMap)
        {
            map = CreateMapBand();
        }

        if (data.ReportMetaData is { } metaData)
        {
            InvalidatePageSetup(metaData);
        }

        // _tables is reset here so the width pass below covers only the bands made in this call.
        if (!dataOnly)
        {
            _tables = [];
            PageBreak = PageBreak.BeforeBandExceptFirstEntry;

            var i = 0;
            foreach (var table in tableData!)
            {
                // The counter also counts skipped empty tables, so the progress message shows each
                // table's position in the full list.
                i++;
                if (table.RowData is not {Count: > 0}) continue;
                App.Logger.LogDebug($"Loading table '{table.TableType.Name}' on '{data.ReportName}'");

                msg.Status = string.Format(StringResources.Report_PopulatingTableFormat, i, tableData.Count);
                await CreateReportBand(table, data.IncludeExtras);
            }

            // This runs after every band is made, so all tables take the width as it stands after
            // any page growth in CreateReportBand.
            foreach (var t in _tables)
            {
                t.WidthF = AvailablePageWidth;
            }
        }

        if (map is not null)
        {
            msg.Status = StringResources.Report_GeneratingMapImage;
            await AddMapBand(map, data, msg);
        }

        xrPageInfo2.CanShrink = true;
        // The right edge of the page info lands on the page centre: a page 850 wide and a control
        // 100 wide give X = 325.
        xrPageInfo2.LocationF = new PointF((float)(PageWidth / 2d - xrPageInfo2.WidthF), 0);

        msg.Status = StringResources.Report_DownloadingRecordImages;
        await LoadImageTables(msg);

        msg.Status = StringResources.Report_FinishingReport;
    }

    private async Task<Image> DataControlToImage(UIElement element, Size size, int targetDpi, Func<Task>? beforeRender = null, Func<IReadOnlyList<(System.Windows.Media.Imaging.BitmapSource Image, System.Windows.Rect Bounds)>?>? overlayProvider = null)
    {
        App.Logger.LogDebug($"Layout {element} at {size.Width:N0}x{size.Height:N0}");
        element.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
        element.Arrange(new Rect(size));
        element.UpdateLayout();

        // WPF lays out in 1/96-inch units, so 192 dpi gives scale 2 and an 800x600 size renders to
        // 1600x1200 pixels.
        var scale = targetDpi / 96d;
        var dpiX = targetDpi;
        var dpiY = targetDpi;
        var snapshotMap = new System.Windows.Media.Imaging.RenderTargetBitmap(Convert.ToInt32(size.Width * scale), Convert.ToInt32(size.Height * scale), dpiX, dpiY, System.Windows.Media.PixelFormats.Pbgra32);
        if (beforeRender is not null)
        {
            // Awaited after layout and before Render, so the callback works on the already
            // arranged element.
            await beforeRender();
        }
        App.Logger.LogDebug($"Rendering {element} at {snapshotMap.Width:N0}x{snapshotMap.Height:N0} scale: {scale:N2}");
        snapshotMap.Render(element);

        System.Windows.Media.Imaging.BitmapSource imageSource = snapshotMap;
        var overlays = overlayProvider?.Invoke();
        if (overlays is not null && overlays.Count > 0)
        {
            var composite = new System.Windows.Media.Imaging.RenderTargetBitmap(snapshotMap.PixelWidth, snapshotMap.PixelHeight, dpiX, dpiY,
                System.Windows.Media.PixelFormats.Pbgra32);

            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // Overlay bounds use the same units as size and are scaled onto the composite's
                // device-independent size. The snapshot is drawn first so overlays land on top,
                // and overlays without an image are skipped.
                var scaleX = composite.Width / size.Width;
                var scaleY = composite.Height / size.Height;
                dc.DrawImage(snapshotMap, new Rect(0, 0, composite.Width, composite.Height));
                foreach (var overlay in overlays)
                {
                    if (overlay.Image is null) continue;
                    var rect = overlay.Bounds;
                    var overlayRect = new Rect(rect.X * scaleX, rect.Y * scaleY, rect.Width * scaleX, rect.Height * scaleY);
                    dc.DrawImage(overlay.Image, overlayRect);
                }
            }

            composite.Render(visual);
            composite.Freeze();
            imageSource = composite;
        }

        // Once the pixels are captured, the element is laid out again at zero size so it no longer
        // holds the report size.
        element.Measure(new Size(0, 0));
        element.Arrange(new Rect());
        element.UpdateLayout();

        App.Logger.LogDebug("Encoding image snapshot");
        // The WPF bitmap is encoded to PNG and read back as a System.Drawing image, the type the
        // report controls use.
        var renderer = new System.Windows.Media.Imaging.PngBitmapEncoder();
        using var imageStream = new MemoryStream();
        renderer.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(imageSource));
        renderer.Save(imageStream);
        // The decoded image is copied into a standalone bitmap so it stays valid after the stream
        // is disposed on return.
        using var streamImage = Image.FromStream(imageStream);
        return new Bitmap(streamImage);
    }
}
