/*
 * Merges the report tables of several generators that share one template into a single export
 * stream. Coordinate, unit-system, vertical-datum and template questions are answered by the first
 * generator; the methods that ask it throw InvalidOperationException when the list is empty.
 * FetchData reads every generator in order, merges tables of the same record type, and sorts them
 * by the query of the first generator that has a Path. Summary data is split by count: a single
 * generator supplies PrimaryData, while several supply their distinct primary data as
 * SecondaryData.
 */
using System.Collections;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Query;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using DorneBex.Gis; using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Core.Units;
using Microsoft.Extensions.Logging;

namespace Galsanex.Data.Export;

/// <summary>
/// Combines the report data from multiple <see cref="ReportDataGenerator"/>s for export.
/// This should only be used when generating a combined report for multiple data sources against the same report template.
/// </summary>
/// <param name="reportName"></param>
/// <param name="generators"></param>
public class CombinedReportDataGenerator(string reportName, params ReportDataGenerator[] generators) : IReportDataGenerator
{
    private readonly IList<ReportDataGenerator> _generators = generators;
    private string? _reportName = reportName;

    /// <inheritdoc />
    public IReportSummaryData? PrimaryData { get; set; } = (generators.Length == 1 ? generators[0].PrimaryData : null);

    /// <inheritdoc />
    public IReportSummaryData[]? SecondaryData { get; set; } = generators.Length != 1 && generators.Any(g => g.PrimaryData != null)
        ? generators.Select(g => g.PrimaryData!).Distinct().ToArray()
        : null;

    /// <inheritdoc />
    public VerticalDatum ProjectVerticalDatum => _generators.FirstOrDefault()?.ProjectVerticalDatum ?? default;

    /// <inheritdoc />
    public string ReportName
    {
        // A null name falls back to the first generator's name plus the count, so three generators
        // whose first is named "Sites" give "Sites (3)"; with no generators First() throws.
        get => _reportName ?? $"{_generators.First().ReportName} ({_generators.Count})";
        set => _reportName = value;
    }

    /// <inheritdoc />
    public async Task<CoordinateSystemInfo> GetCoordinateSystemInfo() => await (_generators.FirstOrDefault() ?? throw new InvalidOperationException("There are no available generators")).GetCoordinateSystemInfo();

    /// <inheritdoc />
    public async Task<(double X, double Y)> Transform(double x, double y) => await (_generators.FirstOrDefault() ?? throw new InvalidOperationException("There are no available generators")).Transform(x, y);

    /// <inheritdoc />
    public string? ReportColor { get; set; }

    /// <inheritdoc />
    public bool IncludeExtras { get; } = generators.Any(g => g.IncludeExtras);

    /// <inheritdoc />
    public ReportTemplate? Template { get; } = generators.FirstOrDefault()?.Template;

    /// <inheritdoc />
    public async IAsyncEnumerable<ReportTableData> FetchData(
        int? limit = null,
        [System.Runtime.CompilerServices.EnumeratorCancellationAttribute] CancellationToken cancellationToken = default)
    {
        // Keyed by record type: the first table seen for a type becomes the accumulator, and
        // tables of that type from later generators are merged into it.
        var tableTypes = new Dictionary<RecordType, ReportTableData>();

        // Taken from the first generator and null when there are none, hence the null-conditional
        // calls.
        var logger = _generators.FirstOrDefault()?.Logger;
        logger?.LogInformation($"Fetching combined report data for {ReportName} with {_generators.Count} report items");

        foreach (var generator in _generators)
        {
            var count = 0;
            await foreach (var record in generator.FetchTables(limit, cancellationToken))
            {
                count++;
                if (tableTypes.ContainsKey(record.recordType))
                {
                    generator.Logger.LogDebug($"Merging tables {record.Data.TableType.Name}");
                    // MergeTable is awaited on the stored table, so one table object ends up
                    // holding the rows of every generator for that record type.
                    await tableTypes[record.recordType].MergeTable(record.Data);
                    continue;
                }
                // Only the first table of each type is added, which keeps the dictionary to one
                // entry per record type.
                tableTypes.Add(record.recordType, record.Data);
            }
            logger?.LogDebug($"Fetched {count} tables from {generator.ReportName}");
        }

        if (_generators.Count > 0)
        {
            // Only the first generator with a non-null Path decides the sort; if none has one, the
            // tables keep the order in which they were fetched.
            var generatorWithPath = _generators.FirstOrDefault(p => p.Path != null);
            if (generatorWithPath != null)
            {
                var query = generatorWithPath.Path!.Filter.Query;
                foreach (var table in tableTypes.Values)
                {
                    // Sorting runs only after every generator has been merged, so the order covers
                    // the combined rows rather than each source separately.
                    table.Sort(query.SortOption, query.Descending);
                }
            }
        }

        if (tableTypes.Count == 0)
        {
            yield break;
        }

        // Yields each merged table once, one per record type, after all fetching and sorting is
        // finished.
        foreach (var tableType in tableTypes.Values.ToList())
        {
            yield return tableType;
        }
    }

    /// <inheritdoc />
    public Task<IReportSummaryData?> GetPrimaryData()
    {
        return Task.FromResult(PrimaryData);
    }

    /// <inheritdoc />
    public Task<IReportSummaryData[]?> GetSecondaryData()
    {
        // Fills SecondaryData on demand when it was not set at construction or was later set to
        // null.
        if (SecondaryData == null)
        {
            UpdateRelatedData();
        }
        return Task.FromResult(SecondaryData);
    }

    public Dictionary<string, object?>? ReportMetaData { get; set; }

    private void UpdateRelatedData()
    {
        // With a single generator this sets PrimaryData and leaves SecondaryData null, so
        // GetSecondaryData still returns null in that case.
        if (_generators.Count == 1)
        {
            PrimaryData = _generators[0].PrimaryData;
            return;
        }

        // If no generator has primary data, SecondaryData is left unchanged.
        if (_generators.Any(g => g.PrimaryData != null))
        {
            SecondaryData = _generators.Select(g => g.PrimaryData!).Distinct().ToArray();
        }
    }

    public async Task<UnitSystem?> GetProjectedUnitSystem()
    {
        return await (_generators.FirstOrDefault() ?? throw new InvalidOperationException("There are no available generators")).GetProjectedUnitSystem();
    }

    public Task UpdateTargetSrid()
    {
        return (_generators.FirstOrDefault() ?? throw new InvalidOperationException("There are no available generators")).UpdateTargetSrid();
    }

    public (double X, double Y) TransformToCurrentTargetSrid(double x, double y)
    {
        return (_generators.FirstOrDefault() ?? throw new InvalidOperationException("There are no available generators")).TransformToCurrentTargetSrid(x, y);
    }
}
