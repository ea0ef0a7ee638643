/*
 * Writes a report to an Excel workbook through EPPlus. The workbook gets a main sheet with a title
 * banner and two-column name/value summary blocks, one sheet per data table streamed from the
 * report generator, and GNSS metadata sheets for the primary record's geometries. Export drives
 * the flow: it builds the main sheet, adds GNSS sheets from the renderers the main sheet returns,
 * adds table sheets under unique sanitized names, and saves once to FilePath. All column fitting
 * goes through one helper with a static flag, so after one PlatformNotSupportedException every
 * later auto-fit in the process is skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.Data.Export
{
    public partial class ExcelExporter : DataExporter
    {
        /// <summary>
        /// Only keeps the target path and logger; nothing is built or written until Export runs.
        /// </summary>
        public ExcelExporter(FilePath filePath, ILogger logger)
        {
            FilePath = filePath;
            Logger = logger;
        }

        public string FilePath { get; }

        public ILogger Logger { get; }

        /// <summary>
        /// Static and process-wide, so one instance's failed auto-fit turns fitting off for all
        /// later exports. TryAutoFit sets it after the first PlatformNotSupportedException, and a
        /// caller can also set it up front.
        /// </summary>
        public static bool PlatformDoesNotSupportDrawingFonts { get; set; }

        /// <summary>
        /// Parses the hex string through ColorUtils, using alpha 255 (opaque) when the parsed value
        /// carries none. It returns null when the string doesn't parse, and callers then fall back
        /// to default(Color), which the rest of the class treats as "no colour".
        /// </summary>
        private static System.Drawing.Color? GetColor(string hex)
        {
            System.Drawing.Color? color = null;
            var argb = ColorUtils.GetARGBFromHex(hex);
            if (argb.HasValue)
            {
                color = System.Drawing.Color.FromArgb(argb.Value.A ?? 255, argb.Value.R, argb.Value.G, argb.Value.B);
            }

            return color;
        }

        /// <summary>
        /// Lays out the first sheet: a merged title over columns 1–2 of row 1, then the primary
        /// summary block from row 2. Secondary blocks fill two alternating stacks, at columns 4 and
        /// 7 when primary data exists and at 2 and 5 otherwise. Each stack tracks its own next row,
        /// so blocks of unequal length never overlap. Returns the primary block's renderers, or
        /// null, for the GNSS sheets.
        /// </summary>
        private static async Task<IList<ITraitDataRenderer>> PopulateMainSheet(ExcelWorksheet sheet, IReportDataGenerator reportData)
        {
            var primaryData = await reportData.GetPrimaryData();

            var a1 = sheet.Cells[1, 1, 1, 2];
            a1.Merge = true;
            // When the report name equals the primary record's name, a generic title is used
            // instead; a record type named "Plot" gives "Plot report".
            a1.Value = reportData.ReportName == primaryData?.Name ? primaryData?.Source?.RecordType.Name + " report" : reportData.ReportName;
            a1.Style.Fill.PatternType = ExcelFillStyle.Solid;
            a1.Style.Fill.BackgroundColor.SetColor(GetColor(reportData.ReportColor) ?? default);
            a1.Style.Font.Color.SetColor(System.Drawing.Color.White);
            a1.Style.Font.Size = 22;

            // Colours the tab only if nothing has set it yet. A non-default tab colour also
            // switches on the white, bold label styling in PopulateSummarySheet.
            if (sheet.TabColor == default(System.Drawing.Color))
            {
                sheet.TabColor = GetColor(reportData.ReportColor) ?? default;
            }

            var currentRow = 2;
            var currentColumn = 1;
            IList<ITraitDataRenderer>? primaryTraitData = null;

            if (primaryData is not null)
            {
                // Header size 20 marks the primary block, while secondaries use 15. The returned
                // row is ignored because the secondary stacks restart at row 2 beside the primary
                // block.
                var (newRow, newCol, traitData) = await PopulateSummarySheet(sheet, primaryData, 20, currentRow, currentColumn);
                currentRow = 2;
                currentColumn = 4;
                primaryTraitData = traitData!;
            }
            else
            {
                currentColumn = 2;
            }

            var secondaryData = await reportData.GetSecondaryData();
            if (secondaryData is not null)
            {
                var col1Row = currentRow;
                var col2Row = currentRow;
                var col1Col = currentColumn;
                var col2Col = currentColumn + 3;

                // Even indexes go to the left stack and odd ones to the right, so with three
                // secondaries, blocks 0 and 2 stack at col1Col and block 1 sits at col2Col. Each
                // stack moves down to the block's end row plus one blank row.
                for (var i = 0; i < secondaryData.Length; i++)
                {
                    if (i % 2 == 0)
                    {
                        currentRow = col1Row;
                        currentColumn = col1Col;
                    }
                    else
                    {
                        currentRow = col2Row;
                        currentColumn = col2Col;
                    }

                    var secondaryDataTable = secondaryData[i];
                    var (newRow, newCol, _) = await PopulateSummarySheet(sheet, secondaryDataTable, 15, currentRow, currentColumn);

                    if (i % 2 == 0)
                    {
                        col1Row = newRow + 1;
                        TryAutoFit(sheet.Column(col1Col), 10);
                        TryAutoFit(sheet.Column(col1Col + 1), 10);
                    }
                    else
                    {
                        col2Row = newRow + 1;
                        TryAutoFit(sheet.Column(col2Col), 10);
                        TryAutoFit(sheet.Column(col2Col + 1), 10);
                    }
                }

            }

            // Columns 1 and 2 hold the primary block (or an empty margin), so they are fitted
            // last.
            TryAutoFit(sheet.Column(1), 10);
            TryAutoFit(sheet.Column(2), 10);

            return primaryTraitData;
        }

        /// <summary>
        /// Writes one block at (startRow, startColumn): a merged, bordered header in the record
        /// type's colour, then one row per kept renderer with the trait name on the left and its
        /// display value on the right. Returns the row after the last written one, the value
        /// column, and the renderers. When GetSummaryData gives null, nothing is written and the
        /// start position comes back with null.
        /// </summary>
        private static async Task<(int row, int column, IList<ITraitDataRenderer>?)> PopulateSummarySheet(ExcelWorksheet sheet, IReportSummaryData data, int headerFontSize, int startRow, int startColumn)
        {
            var traitData = await data.GetSummaryData(true);
            if (traitData is null)
            {
                return (startRow, startColumn, null);
            }

            var color = GetColor(data.Source.RecordType.Color) ?? default;

            var a1 = sheet.Cells[startRow, startColumn, startRow, startColumn + 1];
            a1.Merge = true;
            a1.Value = data.Name;
            a1.Style.Fill.PatternType = ExcelFillStyle.Solid;
            a1.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.White);
            a1.Style.Font.Color.SetColor(color);
            a1.Style.Font.Size = headerFontSize;
            a1.Style.Border.Left.Style = ExcelBorderStyle.Thin;
            a1.Style.Border.Top.Style = ExcelBorderStyle.Thin;
            a1.Style.Border.Right.Style = ExcelBorderStyle.Thin;

            var currentRow = startRow + 1;

            foreach (var td in traitData)
            {
                // Whole geospatial traits get no row; only their exploded point, line and polygon
                // renderers do, so a geometry shows as readable pieces.
                if (td.Trait?.DataType == DataType.GeoSpatial && td is not GeoPointExplodedTraitDataRenderer && td is not GeoLineExplodedTraitDataRenderer && td is not GeoPolygonExplodedTraitDataRenderer)
                {
                    continue;
                }

                var a2 = sheet.Cells[currentRow, startColumn];
                var b2 = sheet.Cells[currentRow, startColumn + 1];

                // Label styling applies only once the sheet has a tab colour, which
                // PopulateMainSheet sets when the report colour parses.
                if (sheet.TabColor != default(System.Drawing.Color))
                {
                    a2.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    a2.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.White);
                    a2.Style.Font.Color.SetColor(System.Drawing.Color.Black);
                    a2.Style.Font.Bold = true;
                }

                a2.Value = td.TraitName;
                a2.Style.Border.Left.Style = ExcelBorderStyle.Thin;

                b2.Value = td.DisplayValue;
                b2.Style.Fill.PatternType = ExcelFillStyle.Solid;
                b2.Style.Fill.BackgroundColor.SetColor(System.Drawing.Color.White);
                b2.Style.Border.Right.Style = ExcelBorderStyle.Thin;

                // The box is closed by a bottom border on the row of the list's last renderer,
                // compared by reference. If that renderer is skipped above, no row gets the bottom
                // border.
                if (ReferenceEquals(td, traitData[traitData.Count - 1]))
                {
                    a2.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                    b2.Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                }

                currentRow++;
            }

            return (currentRow, startColumn + 1, traitData);
        }

        /// <summary>
        /// Writes one data table, with headers in row 1 and one record per following row. The tab
        /// and header fill take the table type's colour. Headers that the table reports as
        /// redundant geospatial traits are left out, and so are their cells.
        /// </summary>
        private static void PopulateTableSheet(ExcelWorksheet tableSheet, ReportTableData table)
        {
            var col = 1;

            var tableColor = table.TableType.Color;
            var color = GetColor(tableColor);
            if (color.HasValue)
            {
                tableSheet.TabColor = color.Value;
            }

            // Create headers
            foreach (var h in table.TableHeader)
            {
                if (h.IsRedundantGeospatialTrait(table.TableHeader))
                {
                    continue;
                }

                var a1 = tableSheet.Cells[1, col];
                if (tableSheet.TabColor != default(System.Drawing.Color))
                {
                    a1.Style.Fill.PatternType = ExcelFillStyle.Solid;
                    a1.Style.Fill.BackgroundColor.SetColor(tableSheet.TabColor);
                    a1.Style.Font.Color.SetColor(System.Drawing.Color.White);
                    a1.Style.Font.Bold = true;
                    a1.Style.Font.Size = 12;
                }

                var column = tableSheet.Column(col);

                if (h.Key is not null)
                {
                    // A non-blank export name replaces the header text on the header object
                    // itself, not just in the cell.
                    var exportName = h.ResolvedExportName;
                    if (!string.IsNullOrWhiteSpace(exportName))
                    {
                        h.Text = exportName;
                    }
                }

                // For multi-line headers, the column is fitted to the first line only (15 to 80
                // wide), then wrapping is turned on and the full text is written. This keeps the
                // column from being sized for the whole text.
                if (h.Text.Contains(Environment.NewLine))
                {
                    a1.Value = h.Text.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

                    TryAutoFit(column, 15, 80);

                    a1.Style.WrapText = true;
                    a1.Value = h.Text;
                }
                else
                {
                    a1.Value = h.Text;
                    TryAutoFit(column, 10, 80);
                }

                col++;
            }

            if (table.RowData is null)
            {
                return;
            }

            var row = 2;

            foreach (var r in table.RowData)
            {
                col = 1;
                foreach (var c in r.Cells)
                {
                    var cell = tableSheet.Cells[row, col];
                    if (c.Header.IsRedundantGeospatialTrait(table.TableHeader))
                    {
                        continue;
                    }

                    // Numeric traits are written as numbers when their display text parses, so
                    // Excel can compute with them; otherwise they stay text. For example, "42" is
                    // stored as 42 while "n/a" stays a string. Parsing uses the current culture.
                    switch (c.TraitData)
                    {
                        case NumberTraitData:
                        {
                            if (int.TryParse(c.DisplayValue, out var i))
                            {
                                cell.Value = i;
                            }
                            else
                            {
                                cell.Value = c.DisplayValue;
                            }

                            break;
                        }

                        case DecimalTraitData dec:
                        {
                            if (double.TryParse(c.DisplayValue, out var d))
                            {
                                cell.Value = d;
                            }
                            else
                            {
                                cell.Value = c.DisplayValue;
                            }

                            // For decimal traits, the value that ends up in the cell is dec.Value
                            // itself, whatever the parse above produced.
                            cell.Value = dec.Value;
                            break;
                        }

                        // Exploded geospatial columns, such as a single coordinate, become numbers
                        // when their text parses, while whole geometries stay as display text.
                        case GeoSpatialTraitData geo:
                            if (c.Header.Type == RecordColumnHeaderType.ExplodedTrait &&
                                double.TryParse(c.DisplayValue, out var dub))
                            {
                                cell.Value = dub;
                                break;
                            }

                            cell.Value = c.DisplayValue;
                            break;
                        default:
                            cell.Value = c.DisplayValue;
                            break;
                    }

                    // Multi-line values are wrapped so their line breaks show inside the cell.
                    if (c.DisplayValue?.Contains(Environment.NewLine) ?? false)
                    {
                        cell.Style.WrapText = true;
                    }

                    col++;
                }

                row++;
            }

            // Header Style
            for (var i = 0; i < table.TableHeader.Count; i++)
            {
                var column = tableSheet.Column(i + 1);
                var cell = tableSheet.Cells[1, i + 1];

                if (!cell.Style.WrapText)
                {
                    TryAutoFit(column, 10, 90);
                }

                tableSheet.View.FreezePanes(2, 1);
            }
        }

        /// <summary>
        /// EPPlus measures text with System.Drawing fonts here. Only PlatformNotSupportedException
        /// is caught: it sets the static flag and the column keeps its current width. Any other
        /// exception reaches the caller.
        /// </summary>
        private static void TryAutoFit(ExcelColumn column, double minimumWidth, double? maxWidth = null)
        {
            if (PlatformDoesNotSupportDrawingFonts)
            {
                return;
            }

            try
            {
                if (maxWidth != null)
                {
                    column.AutoFit(minimumWidth, maxWidth.Value);
                }
                else
                {
                    column.AutoFit(minimumWidth);
                }
            }
            catch (PlatformNotSupportedException)
            {
                // Calls down to GDI+ internals and will always throw an exception on non-windows machines
                PlatformDoesNotSupportDrawingFonts = true;
            }
        }

        /// <summary>
        /// Builds the whole workbook in memory, saves it once at the end and returns the path.
        /// Progress events mark data gathering, each table and saving. A report with neither
        /// primary nor secondary data gets no main sheet, only table sheets. GetPrimaryData is
        /// called again inside PopulateMainSheet.
        /// </summary>
        public async Task<string> Export(IReportDataGenerator reportData)
        {
            var summary = await reportData.GetPrimaryData();
            var more = await reportData.GetSecondaryData();

            using ExcelPackage excelPackage = new ExcelPackage();

            if (summary is not null || more is not null)
            {
                var sheetName = GetSanitizedSheetName(summary?.Name ?? reportData.ReportName ?? "Main");
                ExcelWorksheet sheet = excelPackage.Workbook.Worksheets.Add(sheetName);
                var metaDataSheets = await PopulateMainSheet(sheet, reportData);

                if (metaDataSheets is not null)
                {
                    try
                    {
                        // GNSS sheets are optional: any failure is logged, and the export
                        // continues with the main sheet already written.
                        await AddMetaDataSheets(excelPackage, metaDataSheets);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e, "Failed to add additional meta-data sheets");
                    }
                }
            }

            RaiseProgressChanged(StringResources.Export_GatheringData);
            var tables = reportData.FetchData();

            // Tables arrive as an async stream, so each sheet is written as its table arrives.
            await foreach (var table in tables)
            {
                var sheetName = table.TableType.Name;

                RaiseProgressChanged(string.Format(StringResources.Export_ExportingFormat, sheetName));

                var duplicateNameCount = 1;
                var baseSheetName = GetSanitizedSheetName(sheetName);
                sheetName = baseSheetName;

                // Names are compared without case, since Excel treats sheet names that way. Each
                // clash bumps the counter and trims the base so that name plus suffix fits in 31
                // characters; a 31-character base that clashes once becomes its first 27
                // characters plus " (2)".
                while (excelPackage.Workbook.Worksheets.Any(s => s.Name?.ToLowerInvariant() == sheetName.ToLowerInvariant()))
                {
                    Logger.LogWarning($"{table.TableType.Name} {duplicateNameCount} sheet already existed");
                    duplicateNameCount ++;
                    var suffix = $" ({duplicateNameCount})";
                    sheetName = baseSheetName.Substring(0, Math.Min(baseSheetName.Length, 31 - suffix.Length)) + suffix;
                }

                // The name is sanitized again; the suffix has no reserved characters, but trimming
                // may still drop spaces at the ends.
                var sheet = excelPackage.Workbook.Worksheets.Add(GetSanitizedSheetName(sheetName));
                PopulateTableSheet(sheet, table);
            }

            RaiseProgressChanged(StringResources.Export_SavingFile);

            // Save package
            var fileInfo = new FileInfo(FilePath);
            // When EPPlus wraps a file failure in InvalidOperationException, such as a locked file
            // or a missing folder, the inner IOException is rethrown so callers see the file error
            // directly. Other failures are rethrown unchanged after logging.
            try
            {
                excelPackage.SaveAs(fileInfo);
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogError(ex, ex.Message);
                if (ex.InnerException is IOException io)
                {
                    throw io;
                }

                throw;
            }

            return FilePath;
        }

        /// <summary>
        /// Adds one GNSS sheet for each whole geometry among the primary renderers, listing its
        /// GnssPosition points (the first ring only, for polygons). Exploded renderers are passed
        /// over, and geometries without any GnssPosition get no sheet. Any other geometry type
        /// throws ArgumentOutOfRangeException, which Export logs, and no further GNSS sheets are
        /// added after it.
        /// </summary>
        private static async Task AddMetaDataSheets(ExcelPackage excelPackage, IList<ITraitDataRenderer>? primaryTraitData)
        {
            if (primaryTraitData is null)
            {
                return;
            }

            IAppSettings settings = null;
            foreach (var geo in primaryTraitData.OfType<IGeospatialGeometryRenderer>())
            {
                if (geo is GeoPointExplodedTraitDataRenderer or GeoLineExplodedTraitDataRenderer or GeoPolygonExplodedTraitDataRenderer)
                {
                    continue;
                }

                // App settings are resolved once, from the first handled geometry's storage
                // container, and reused for the rest.
                settings ??= geo.Storage.App.Ioc.Get<IAppSettings>();

                switch (geo.Geometry)
                {
                    case Line2D line2:
                        if (line2.Points?.OfType<GnssPosition>().Any() != true)
                        {
                            continue;
                        }

                        await AddGnssPointMetaDataSheet(line2.Points.OfType<GnssPosition>(), settings, excelPackage, geo);
                        continue;
                    case Line3D line3:
                        if (line3.Points?.OfType<GnssPosition>().Any() != true)
                        {
                            continue;
                        }

                        await AddGnssPointMetaDataSheet(line3.Points.OfType<GnssPosition>(), settings, excelPackage, geo);
                        continue;
                    case Polygon2D polygon2:
                        if (!(polygon2.Rings?.Count > 0) || !polygon2.Rings[0].OfType<GnssPosition>().Any())
                        {
                            continue;
                        }

                        await AddGnssPointMetaDataSheet(polygon2.Rings[0].OfType<GnssPosition>(), settings, excelPackage, geo);
                        continue;
                    case Polygon3D polygon3:
                        if (!(polygon3.Rings?.Count > 0) || !polygon3.Rings[0].OfType<GnssPosition>().Any())
                        {
                            continue;
                        }

                        await AddGnssPointMetaDataSheet(polygon3.Rings[0].OfType<GnssPosition>(), settings, excelPackage, geo);
                        continue;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Adds one sheet for a geometry, with one row per GNSS position: where the receiver put the
        /// vertex, its height, the estimated errors and the fix it had. Heights and errors are in
        /// feet for imperial settings, else in metres. A taken sheet name gets a number appended.
        /// </summary>
        private static Task AddGnssPointMetaDataSheet(IEnumerable<GnssPosition> positions, IAppSettings settings, ExcelPackage excelPackage, IGeospatialGeometryRenderer geo)
        {
            var baseName = GetSanitizedSheetName($"{geo.TraitName} GNSS");
            var sheetName = baseName;
            // Appends " 2", " 3" and so on until the name is free, cutting the base to 27
            // characters so the number fits within 31. The name indexer returns null for a missing
            // sheet, which ends the loop.
            for (var copy = 2; excelPackage.Workbook.Worksheets[sheetName] != null; copy++)
            {
                sheetName = GetSanitizedSheetName($"{baseName.Substring(0, Math.Min(baseName.Length, 27))} {copy}");
            }

            var sheet = excelPackage.Workbook.Worksheets.Add(sheetName);
            // Length converts metres to feet only under imperial settings, and null stays null;
            // with no settings the values stay in metres.
            var imperial = settings?.UnitSystem == DorneBex.Core.Units.UnitSystem.Imperial;
            double? Length(double? meters) => meters is double m && imperial ? DorneBex.Core.Units.UnitConverter.ConvertValue(m, DorneBex.Core.Units.Unit.Meter, DorneBex.Core.Units.Unit.Feet) : meters;

            var headers = new[] { "#", "Latitude", "Longitude", "Altitude", "Geoid Height", "Horizontal Error", "Vertical Error", "PDOP", "HDOP", "VDOP", "Satellites", "Fix Quality", "Fix Type", "Correction Age", "Averaged Positions", "Time (UTC)" };
            for (var col = 0; col < headers.Length; col++)
            {
                sheet.Cells[1, col + 1].Value = headers[col];
                sheet.Cells[1, col + 1].Style.Font.Bold = true;
            }

            var row = 2;
            foreach (var position in positions)
            {
                var accuracy = position.Accuracy;
                // The # column counts from 1 because data starts at row 2.
                sheet.Cells[row, 1].Value = row - 1;
                sheet.Cells[row, 2].Value = position.Latitude;
                sheet.Cells[row, 3].Value = position.Longitude;
                // A NaN sea-level altitude leaves the cell blank instead of writing NaN.
                sheet.Cells[row, 4].Value = double.IsNaN(position.SeaLevelAltitude) ? null : Length(position.SeaLevelAltitude);
                sheet.Cells[row, 5].Value = Length(position.GeoidHeight);
                sheet.Cells[row, 6].Value = Length(accuracy?.EstimatedHorizontalError);
                sheet.Cells[row, 7].Value = Length(accuracy?.EstimatedVerticalError);
                sheet.Cells[row, 8].Value = accuracy?.PositionalDilution;
                sheet.Cells[row, 9].Value = accuracy?.HorizontalDilution;
                sheet.Cells[row, 10].Value = accuracy?.VerticalDilution;
                sheet.Cells[row, 11].Value = position.SatellitesInFix;
                sheet.Cells[row, 12].Value = position.FixQuality.ToString();
                sheet.Cells[row, 13].Value = position.FixType.ToString();
                sheet.Cells[row, 14].Value = position.CorrectionAge;
                sheet.Cells[row, 15].Value = position.AveragedPositions;
                // The "u" format gives a sortable universal pattern ending in Z; a missing
                // timestamp leaves the cell blank.
                sheet.Cells[row, 16].Value = position.TimeStamp?.ToString("u");
                row++;
            }

            // Nothing is awaited inside, so a completed task is returned for the callers' awaits.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removes the characters Excel forbids in sheet names (\ / * ? [ ] :), cuts the result to
        /// 31 characters, then strips leading and trailing apostrophes and whitespace. For example,
        /// "Plot: A/B" becomes "Plot AB". Because trimming comes after the cut, the result can be
        /// shorter than 31 characters.
        /// </summary>
        private static string GetSanitizedSheetName(string sheetName)
        {
            var sanitizedSheetName = sheetName;
            sanitizedSheetName = System.Text.RegularExpressions.Regex.Replace(sanitizedSheetName, @"[\\\/\*\?\[\]:]+", "");

            if (sanitizedSheetName.Length > 31)
            {
                sanitizedSheetName = sanitizedSheetName.Substring(0, 31);
            }

            sanitizedSheetName = sanitizedSheetName.TrimStart('\'').TrimEnd('\'').Trim();

            return sanitizedSheetName;
        }
    }
}
