/*
 * Exports report data to a DXF file. Export first makes sure the output coordinate system is
 * projected: if it is not, the user can switch to a projected system in the app's units, keep the
 * current one, or pick a custom SRID. It then gathers summary records and table records through
 * ConvertTableData into DxfEntityCreationInput items. Each item pairs a record's deserialized
 * geometries with a text block of its attribute values. After checking that there is at least one
 * record and at most 3500 geometries, it passes everything to DxfFileWriter along with a local
 * function that converts coordinates.
 */
using System.Text;
using DorneBex.Core.Units;
using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using DorneBex.Gis.Rtk;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Mvvm.Core.Notification;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Galsanex.Model;
using Galsanex.Properties;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.TraitDataValues;
using AsyncTaskCompletionSource = System.Threading.Tasks.TaskCompletionSource<Galsanex.Model.CoordinateSystemSettings>;

namespace Galsanex.Data.Export.Dxf;

public class DxfExporter : DataExporter
{
    /// <summary>
    /// Read only in the warning's yes action, where the app's unit system picks projected metric or
    /// projected imperial.
    /// </summary>
    private readonly IAppSettings _appSettings;

    public DxfExporter(string filepath, IAppSettings appSettings, IProjectStorage storage, ILogger logger)
    {
        Filepath = filepath;
        _appSettings = appSettings;
        Storage = storage;
        Logger = logger;
    }

    public ILogger Logger { get; }
    public string Filepath { get; }
    public IProjectStorage Storage { get; }

    /// <summary>
    /// Updates msg.Status at each stage so progress shows which part of the export is running.
    /// </summary>
    public async Task Export(IReportDataGenerator reportData, ProgressMessage msg)
    {
        msg.Status = StringResources.DxfExport_ExportingCadFile;

        AnalyticsWrapper.TrackEvent("Exporting DXF");

        // Prompt user if crs is geographic
        var selectedCoordinateSystem = reportData.Template.CoordinateSystem;
        // A null template coordinate system also enters this branch, because null differs from
        // ProjectedMetric; ProjectedImperial enters it too, and then the report CRS itself
        // decides.
        if (selectedCoordinateSystem?.DisplayCoordinateSystem != CoordinateSystemType.ProjectedMetric)
        {
            if (!await IsCurrentCoordinateReferenceSystemProjected(reportData))
            {
                var msgString = StringResources.DxfExport_GeographicCoordinateWarning;
                // Replaces the template's system with a projected type and null SRID and name,
                // keeping the default angular format.
                var yesAction = NotificationAction.ForAction(
                    () => reportData.Template.CoordinateSystem = new CoordinateSystemSettings(
                        default(GeographicPositionFormat),
                        _appSettings.UnitSystem == UnitSystem.Metric
                            ? CoordinateSystemType.ProjectedMetric
                            : CoordinateSystemType.ProjectedImperial, null, null),
                    StringResources.DxfExport_YesRecommended,
                    true);

                // Stays null unless the user chose the advanced option; the check after the dialog
                // uses this to tell that choice apart from yes or no.
                AsyncTaskCompletionSource? sridSelectionTask = null;

                // Opens the spatial reference search; when it is hidden, the task completes with
                // Custom settings carrying the chosen SRID and name and the template's existing
                // angular format.
                var specifyAction = NotificationAction.ForAction(async () =>
                {
                    sridSelectionTask = new AsyncTaskCompletionSource();
                    var msg = new SpatialReferenceSearchMessage(false, true);

                    msg.AfterHidden(msg =>
                    {
                        if (msg.SelectedSystem != null)
                        {
                            sridSelectionTask.TrySetResult(new CoordinateSystemSettings(
                                reportData.Template.CoordinateSystem?.AngularCoordinateFormat ?? default(GeographicPositionFormat),
                                CoordinateSystemType.Custom,
                                (int)msg.SelectedSrid!.Value, msg.SelectedSridName));
                        }
                        else
                        {
                            // Closing the search without a selection cancels the task, so the
                            // await on it throws and Export ends before any data is fetched.
                            sridSelectionTask.TrySetCanceled();
                        }
                    });
                    await msg.Show();
                }, StringResources.DxfExport_SpecifyCrsAdvanced, true);

                var question = await BlockingUserNotification.ShowWarning(msgString, StringResources.DxfExport_Title, yesAction, NotificationAction.NoOp(StringResources.No), specifyAction);
                
                // Awaits the value returned by ShowWarning before checking whether the specify
                // action started a selection.
                await question;

                if (sridSelectionTask != null)
                {
                    var system = await sridSelectionTask.Task;
                    if (system != null)
                    {
                        reportData.Template.CoordinateSystem = system;
                    }
                }
            }
        }

        // Collects entities in order: primary summary, secondary summaries, then each fetched
        // table.
        var formattedRecords = new List<DxfEntityCreationInput>();

        // Export summary data before fetching and processing table data
        try
        {
            var primaryDescendant = await reportData.GetPrimaryData();
            if (primaryDescendant != null)
            {
                var primaryData = await ExportSummaryData(primaryDescendant, reportData, msg);
                if (primaryData != null)
                    formattedRecords.AddRange(primaryData);
            }

            // Continue with secondary data
            var secondaryDescendants = await reportData.GetSecondaryData();
            if (secondaryDescendants != null)
            {
                foreach (var secondaryDescendant in secondaryDescendants)
                {
                    var secondaryData = await ExportSummaryData(secondaryDescendant, reportData, msg);
                    if (secondaryData != null)
                        formattedRecords.AddRange(secondaryData);
                }
            }
        }
        catch (Exception e)
        {
            // A summary failure skips the rest of the summary data but lets table export go on.
            Logger.LogWarning(e, "Failed to export dxf file summary data");
        }

        var tableDataCount = 0;
        Exception? exception = null;

        await foreach (var tableData in reportData.FetchData())
        {
            tableDataCount++;
            msg.Status = string.Format(StringResources.Export_ExportingFormat, tableData.TableType.Name);

            // Tables with no geospatial trait are skipped, although they still count toward
            // tableDataCount.
            var hasGeospatialTrait = (await tableData.TableType.FetchRecordTypeTraits()).Any(t => t.Trait?.DataType == DataType.GeoSpatial);
            if (!hasGeospatialTrait)
            {
                Logger.LogInformation($"No Geospatial data found for {tableData.TableType.Name} so it will not be included in dxf export");
                continue;
            }

            try
            {
                formattedRecords.AddRange(await ConvertTableData(tableData, reportData, msg));
            }
            catch (Exception e)
            {
                // The first table failure is stored and the loop continues; a second one is
                // rethrown at once. After the loop, the stored failure is rethrown, so no file is
                // written if any table fails.
                if (exception is not null)
                    throw;

                Logger.LogWarning($"Failed to export {tableData.TableType.Name}");
                Logger.LogError(e, "Failed to export exf entities");
                exception = e;
            }
        }

        if (exception is not null)
            throw exception;

        // Warns only when the report yielded no tables at all, not when every table was skipped.
        if (tableDataCount == 0)
            Logger.LogWarning($"No table data in {reportData.ReportName}");

        var dxfWriter = new DxfFileWriter(Logger);

        var crs = await reportData.GetCoordinateSystemInfo();

        var projectedUnitSystem = await reportData.GetProjectedUnitSystem();

        var isProjectedInImperialUnits = projectedUnitSystem == UnitSystem.Imperial;

        var verticalDatum = reportData.ProjectVerticalDatum;

        // Used by the writer for each point: X and Y go through the report's transform, and Z is
        // kept only for 3D points whose Z is not NaN. Z is first taken for the project vertical
        // datum and then converted from metres to feet when the projected units are imperial, so
        // 100 m becomes about 328.08 ft.
        async Task<Coordinate> ConvertCoordinates(Point2D point)
        {
            var projected = await reportData.Transform(point.X, point.Y);

            if (point is Point3D z && !double.IsNaN(z.Z))
            {
                // z coordinate conversion should have correct vertical datum
                var elevation = point.GetElevationForVerticalDatum(verticalDatum);
                var convertedElevation = isProjectedInImperialUnits ? UnitConverter.ConvertValue(elevation, Unit.Meter, Unit.Feet) : elevation;
                return new CoordinateZ(projected.X, projected.Y, convertedElevation);
            }

            return new Coordinate(projected.X, projected.Y);
        }

        // Shows an error and throws when no record yielded any geometry.
        if (!formattedRecords.Any())
        {
            var alertResult = await BlockingUserNotification.ShowError(StringResources.DxfExport_GeometryDataRequired, StringResources.DxfExport_Failed);
            await alertResult;
            throw new InvalidOperationException("Too few records to export dxf");
        }

        // The limit counts geometries, not records: 1000 records with 4 geometries each give 4000
        // and fail.
        if (formattedRecords.SelectMany(x => x.Geometries).Count() > 3500)
        {
            var alertResult = await BlockingUserNotification.ShowError(StringResources.DxfExport_RecordCountExceedsLimit, StringResources.DxfExport_Title);
            await alertResult;
            throw new InvalidOperationException("Too many records to export dxf");
        }

        msg.Status = StringResources.DxfExport_CreatingAndWritingFile;

        // Uses "Unknown" when the CRS has no name and stamps the local current time.
        var titleBlockInfo = new TitleBlockInfo(reportData.ReportName, crs.Name ?? "Unknown", crs.Srid, isProjectedInImperialUnits, DateTime.Now);

        await dxfWriter.Write(this.Filepath, formattedRecords, ConvertCoordinates, crs, isProjectedInImperialUnits, titleBlockInfo);
    }

    /// <summary>
    /// Turns a summary into a one-row table, so it goes through the same conversion as fetched
    /// tables. Returns null when there are no renderers, none is geospatial, or there is no source.
    /// Column headers come from all renderers, not only the geospatial ones.
    /// </summary>
    private async Task<List<DxfEntityCreationInput>?> ExportSummaryData(IReportSummaryData recordData, IReportDataGenerator generator, ProgressMessage msg)
    {
        if (recordData == null)
            return null;

        var renderers = await recordData.GetSummaryData();
        if (renderers is null || renderers.Count == 0)
            return null;

        var geospatialRenderers = renderers.Where(d => d.Trait?.DataType == DataType.GeoSpatial || d is IGeospatialGeometryRenderer).ToArray();

        if (geospatialRenderers.Length == 0)
        {
            Logger.LogWarning($"No Geospatial data found in summary data {recordData.Name ?? recordData.Source?.Name}");
            return null;
        }

        if (recordData.Source == null)
            return null;
        var columnHeaders = renderers.Select(d => new RecordDataColumnHeader(RecordColumnHeaderType.Trait, d.Trait, d.TraitName, d.TraitIcon)).ToArray();
        var table = new ReportTableData(recordData.Source.RecordType, columnHeaders);

        var row = new ReportRowData(recordData.Source.ToViewModel(Storage, null), table.TableHeader);
        table.AddRow(row);
        // The row is added to the table before its cells are built, so it can use the table
        // header.
        await row.CreateRowAsync();

        return await ConvertTableData(table, generator, msg);
    }

    /// <summary>
    /// Geometries come from the record's fetched GeoSpatialTraitData values, not from the cells;
    /// the cells only supply attributes. Rows without any geometry are dropped.
    /// </summary>
    private async Task<List<DxfEntityCreationInput>> ConvertTableData(ReportTableData table, IReportDataGenerator generator,
        ProgressMessage msg)
    {
        var formattedRecords = new List<DxfEntityCreationInput>();

        msg.Status = string.Format(StringResources.Export_ExportingCountFormat, table.RowData.Count, table.TableType.Name);

        foreach (var row in table.RowData)
        {
            var geometries = new List<IGeometry>();
            var traitValues = new List<(string Name, string Value)>();
            string? dxfLayerOverride = null;

            var geoTraitData = (await row.Result.Record.FetchTraitData()).Values.OfType<GeoSpatialTraitData>();
            if (geoTraitData is not null)
            {
                foreach (var traitDataGeo in geoTraitData)
                {
                    foreach (var value in traitDataGeo.Values)
                    {
                        geometries.Add(value.DeserializeGeometry());
                    }
                }
            }

            foreach (var cell in row.Cells)
            {
                // A non-empty value in the reserved dxf_layer column sets the layer override; if
                // several match, the last one wins. The value is still listed as an attribute.
                if (cell.Header.Key?.ReservedName == "dxf_layer" && !string.IsNullOrEmpty(cell.DisplayValue))
                {
                    dxfLayerOverride = cell.DisplayValue;
                }

                // The layer check runs first, so a redundant geospatial column is left out of the
                // attributes but can still set the layer.
                if (cell.Header.IsRedundantGeospatialTrait(table.TableHeader))
                    continue;

                var displayValue = cell.DisplayValue;
                if (!string.IsNullOrEmpty(displayValue))
                {
                    // Name from the table column header
                    var name = GetAttributeHeaderName(cell.Header);
                    traitValues.Add((name, displayValue));
                }
            }

            if (geometries.Count > 0)
            {
                // Passes both the formatted text block and the raw pairs, along with the optional
                // layer override.
                formattedRecords.Add(new DxfEntityCreationInput(row.Result.Record, geometries, FormatRecordFieldsData(row.Result.Name, traitValues), traitValues, dxfLayerOverride));
            }
        }

        return formattedRecords;
    }

    private async Task<bool> IsCurrentCoordinateReferenceSystemProjected(IReportDataGenerator reportData)
    {
        // Parses the report CRS WKT with ProjNet; geographic or any other non-projected system
        // returns false.
        var info = await reportData.GetCoordinateSystemInfo();

        var crs = (new ProjNet.CoordinateSystems.CoordinateSystemFactory()).CreateFromWkt(info.Wkt);

        return crs is ProjNet.CoordinateSystems.ProjectedCoordinateSystem;
    }

    /// <summary>
    /// For title "Well 1" with one pair (Depth, 12), this yields a blank line, the record banner
    /// line, "- Depth: 12", and the end banner.
    /// </summary>
    private string FormatRecordFieldsData(string title, List<(string Name, string Value)> rows)
    {
        StringBuilder sb = new();
        sb.AppendLine($"\n*************** GALSANEX RECORD: {title} *****************");
        foreach ((var key, var value) in rows)
        {
            sb.AppendLine($"- {key}: {value}");
        }
        sb.AppendLine("*************** GALSANEX RECORD END *****************");

        return sb.ToString();
    }

    /// <summary>
    /// Resolves the attribute name of a column, falling back to the column header's text
    /// and then to the trait name.
    /// </summary>
    private static string? GetAttributeHeaderName(RecordDataColumnHeader header)
    {
        var resolved = header.ResolvedExportName;
        // A whitespace-only resolved name counts as missing.
        if (!string.IsNullOrWhiteSpace(resolved))
            return resolved;

        // Returns null when the header has neither text nor a key name, and that null becomes the
        // attribute name.
        return header.Text ?? header.Key?.Name;
    }
}
