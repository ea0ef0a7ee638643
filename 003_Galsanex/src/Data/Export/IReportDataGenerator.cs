/*
 * Supplies everything a report export reads: its name, colour, template, metadata, the project's
 * vertical datum and whether extras are included. Table rows stream out of FetchData as an async
 * sequence, while the primary summary and an array of secondary summaries arrive through awaited
 * calls. The interface also handles coordinates: it reports the coordinate system and projected
 * unit system, and converts points either awaited per call or at once against the target set by
 * UpdateTargetSrid.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Gis.Units;
using Galsanex.ViewModel.TraitDataValues;
using DorneBex.Core.Units;

namespace Galsanex.Data.Export;

public interface IReportDataGenerator
{
    /// <summary>
    /// Only ReportName and ReportMetaData have setters; every other property is get-only through
    /// this interface.
    /// </summary>
    string ReportName { get; set; }
    VerticalDatum ProjectVerticalDatum { get; }
    string ReportColor { get; }
    bool IncludeExtras { get; }
    ReportTemplate Template { get; }
    Dictionary<string, object> ReportMetaData { get; set; }
    /// <summary>
    /// The limit is an optional nullable int, and the token can stop the stream part way through.
    /// </summary>
    IAsyncEnumerable<ReportTableData> FetchData(int? limit = null, CancellationToken cancellationToken = default);
    Task<IReportSummaryData> GetPrimaryData();
    Task<IReportSummaryData[]> GetSecondaryData();
    Task<CoordinateSystemInfo> GetCoordinateSystemInfo();
    /// <summary>
    /// This overload is awaited on each call, while TransformToCurrentTargetSrid returns its pair
    /// at once.
    /// </summary>
    Task<(double X, double Y)> Transform(double x, double y);
    /// <summary>
    /// Nullable result, so callers must handle a null unit system.
    /// </summary>
    Task<UnitSystem?> GetProjectedUnitSystem();
    Task UpdateTargetSrid();
    (double X, double Y) TransformToCurrentTargetSrid(double x, double y);
}
