/*
 * Builds report tables from every record in the project storage: one table for each leaf record
 * type under each root type. It also reprojects coordinates for the report. The constructor takes
 * app settings and spatial reference services from the storage's container. It seeds the
 * template's coordinate system from those settings. FetchData, Transform and UpdateTargetSrid each
 * set the service's source SRID (the project's, or WGS84 when unset) and target SRID before use;
 * TransformToCurrentTargetSrid skips this, so one of them must run first.
 */
using System.Runtime.CompilerServices;
using DorneBex.Core.Units;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using Galsanex.Model;
using Galsanex.ViewModel;

namespace Galsanex.Data.Export;

public class AllStorageDataGenerator : IReportDataGenerator
{
    private readonly ISpatialReferenceServices _spatialReferenceServices;
    /// <summary>
    /// Filled on the first GetTargetSrid call and never reset, so later changes to
    /// Template.CoordinateSystem do not change the target.
    /// </summary>
    private int? _targetSrid;
    private readonly IAppSettings _appSettings;

    public AllStorageDataGenerator(IProjectStorage storage)
    {
        Storage = storage;
        _appSettings = storage.App.Ioc.Get<IAppSettings>();
        // The template's coordinate system comes from app settings and is what GetTargetSrid
        // reads.
        Template = new ReportTemplate { CoordinateSystem = _appSettings.CoordinateSystemSettings };
        ReportName = Storage.ActiveDatabaseName;
        ReportColor = "#CC6600";
        IncludeExtras = true;
        _spatialReferenceServices = storage.App.Ioc.Get<ISpatialReferenceServices>();
    }

    public IProjectStorage Storage { get; }

    public VerticalDatum ProjectVerticalDatum => Storage?.ProjectVerticalDatum ?? VerticalDatum.None;

    public ReportTemplate Template { get; }

    public string ReportName { get; set; }

    public string ReportColor { get; }

    public bool IncludeExtras { get; set; }

    public Dictionary<string, object> ReportMetaData { get; set; }

    public async IAsyncEnumerable<ReportTableData> FetchData(int? limit = null, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Both SRIDs are set on the shared service before any table is built.
        await _spatialReferenceServices.UpdateSourceSrid(Storage.ProjectSrid ?? SpatialReferenceDirectory.Wgs84Srid);
        await _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
        var rootTypes = await Storage.GetRootRecordTypes();
        foreach (var recordType in rootTypes)
        {
            var leafTypes = await Storage.GetLeafRecordTypes(recordType);
            foreach (var leafType in leafTypes)
            {
                // Cancellation is checked before each leaf type and each record, so a cancel never
                // yields a partly filled table.
                cancellationToken.ThrowIfCancellationRequested();
                var rows = new ReportTableData(leafType, await RecordDataColumnHeader.CreateFormHeader(Storage, _appSettings.UnitSystem, _appSettings.UnitPreference, leafType));
                // Each leaf type is queried separately and capped at 100,000 records.
                var records = await Storage.SearchRecords(new RecordQuery { RecordTypeFilters = [leafType.Id], Limit = 100_000 });
                Storage.Logger.LogDebug($"Fetched {records.Count} {leafType.Name} records");
                foreach (var record in records)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var row = new ReportRowData(record.ToViewModel(Storage), rows.TableHeader);
                    rows.AddRow(row);
                }
                // A table is yielded only after all its rows are added.
                yield return rows;
            }
        }
    }

    public Task<IReportSummaryData> GetPrimaryData()
    {
        // There is no summary data, so callers get a completed task holding null.
        return Task.FromResult((IReportSummaryData)null);
    }

    public Task<IReportSummaryData[]> GetSecondaryData()
    {
        return Task.FromResult((IReportSummaryData[])null);
    }

    public async Task<CoordinateSystemInfo> GetCoordinateSystemInfo()
    {
        return await _spatialReferenceServices.Directory.LookupCoordinateSystemInfo(GetTargetSrid(), SpatialReferenceAuthority.Epsg);
    }

    public async Task<UnitSystem?> GetProjectedUnitSystem()
    {
        var csi = await GetCoordinateSystemInfo();
        return ReportDataGenerator.GetProjectedUnitSystemFromCoordinateSystemInfo(csi);
    }

    public async Task<(double X, double Y)> Transform(double x, double y)
    {
        await _spatialReferenceServices.UpdateSourceSrid(Storage.ProjectSrid ?? SpatialReferenceDirectory.Wgs84Srid);
        await _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
        return _spatialReferenceServices.Transform(x, y);
    }

    private int GetTargetSrid()
    {
        // A projected display with an SRID of at least 1000 wins: DisplaySrid 32633 gives 32633,
        // while 500 or a geographic display gives WGS84.
        return _targetSrid ??= Template.CoordinateSystem?.DisplayCoordinateSystem == CoordinateSystemType.Projected
            && Template.CoordinateSystem.DisplaySrid is >= 1000 ? Template.CoordinateSystem.DisplaySrid.Value : SpatialReferenceDirectory.Wgs84Srid;
    }

    public async Task UpdateTargetSrid()
    {
        await _spatialReferenceServices.UpdateSourceSrid(Storage.ProjectSrid ?? SpatialReferenceDirectory.Wgs84Srid);
        await _spatialReferenceServices.UpdateTargetSrid(GetTargetSrid());
    }

    /// <summary>
    /// Uses whatever SRIDs the service last received.
    /// </summary>
    public (double X, double Y) TransformToCurrentTargetSrid(double x, double y)
    {
        return _spatialReferenceServices.Transform(x, y);
    }
}
