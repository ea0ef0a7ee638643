/*
 * Finds point records inside a map viewport and offers them, filtered by type and text, for
 * picking as control points. UpdateViewportAsync cancels any earlier load and starts RefreshAsync.
 * RefreshAsync works out which record types store points, queries storage with a serialized
 * bounding box, reads each record's point and fills _allRecords. RefreshTypeNames and ApplyFilters
 * then copy that list into the bound collections. The _pointRecordTypes cache is shared by the
 * type lookup and the per-record check. UseRecordCommand hands the selected item's coordinates and
 * record to the callback.
 */
using CommunityToolkit.Mvvm.Input;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data; using Galsanex.Model;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using DorneBex.DataSync.Template; using Galsanex.Storage.Template;
using GARRINIX.Geometry;
using DorneBex.Mvvm.ViewModel; using Mvvm.Core.ViewModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;

namespace Galsanex.ViewModel.Georeferencing;

/// <summary>
/// View model for the GCP record picker panel. Loads point records intersecting the
/// current map viewport from storage and lets the user pick one to use as a control point.
/// </summary>
public class RecordPickerViewModel : ViewModelBase
{
    /// <summary>
    /// Maximum number of records fetched per viewport; keeps the panel usable when the
    /// viewport is zoomed far out.
    /// </summary>
    public const int MaxRecords = 200;

    private readonly IDataStorage _storage;
    /// <summary>
    /// Callback run by UseRecordCommand with the selected item's latitude, longitude and record.
    /// </summary>
    private readonly Action<double, double, Record> _useRecord;
    private readonly ILogger _logger;
    /// <summary>
    /// Unfiltered result of the last completed refresh. Records holds only the subset that passes
    /// the current filters.
    /// </summary>
    private readonly List<RecordPickerItemViewModel> _allRecords = [];
    /// <summary>
    /// Maps a record type id to whether its geospatial trait holds points. It lives as long as the
    /// view model, so each type's traits are fetched at most once.
    /// </summary>
    private readonly Dictionary<string, bool> _pointRecordTypes = [];

    /// <summary>
    /// Null until first computed. An empty array is also kept, so storage is queried for record
    /// types only once.
    /// </summary>
    private string[] _pointRecordTypeIds;
    /// <summary>
    /// Replaced on every viewport update, so cancelling it stops only the refresh that is currently
    /// running.
    /// </summary>
    private CancellationTokenSource _refreshCancellation;

    public ObservableCollection<RecordPickerItemViewModel> Records { get; } = [];

    public ObservableCollection<string> RecordTypeNames { get; } = [];

    private string _filterText = string.Empty;
    private string _selectedTypeFilter;
    private RecordPickerItemViewModel _selectedRecord;
    private bool _isLoading;
    private bool _isResultLimited;
    private AsyncRelayCommand _useRecordCommand;

    public RecordPickerViewModel(IDataStorage storage, Action<double, double, Record> useRecord, ILogger logger)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _useRecord = useRecord ?? throw new ArgumentNullException(nameof(useRecord));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string FilterText
    {
        get => _filterText;
        set
        {
            if (this.SetProperty(ref _filterText, value))
                ApplyFilters();
        }
    }

    public string SelectedTypeFilter
    {
        get => _selectedTypeFilter;
        set
        {
            if (this.SetProperty(ref _selectedTypeFilter, value))
                ApplyFilters();
        }
    }

    public RecordPickerItemViewModel SelectedRecord
    {
        get => _selectedRecord;
        set
        {
            // The old item's flag is cleared first, so at most one item shows as selected.
            if (_selectedRecord is not null)
                _selectedRecord.IsSelected = false;

            if (this.SetProperty(ref _selectedRecord, value))
            {
                if (_selectedRecord is not null)
                    _selectedRecord.IsSelected = true;

                // The command's CanExecute depends on SelectedRecord, so it must be re-evaluated
                // after every change.
                UseRecordCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsLoading
    {
        get => _isLoading;
        private set => this.SetProperty(ref _isLoading, value);
    }

    public bool IsResultLimited
    {
        get => _isResultLimited;
        private set => this.SetProperty(ref _isResultLimited, value);
    }

    public AsyncRelayCommand UseRecordCommand =>
        _useRecordCommand ??= new AsyncRelayCommand(UseSelectedRecordAsync, () => SelectedRecord is not null);

    /// <summary>
    /// Reloads the record list for when the map viewport hits the specified new coordinate bounds.
    /// Any in-flight reload is cancelled.
    /// </summary>
    public Task UpdateViewportAsync(double minLatitude, double minLongitude, double maxLatitude, double maxLongitude)
    {
        // Cancelling first makes an older, slower refresh return without overwriting the newer
        // viewport's results.
        _refreshCancellation?.Cancel();
        _refreshCancellation = new CancellationTokenSource();

        return RefreshAsync(minLatitude, minLongitude, maxLatitude, maxLongitude, _refreshCancellation.Token);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _refreshCancellation?.Dispose();
            _refreshCancellation = null;
        }

        base.Dispose(disposing);
    }

    private async Task RefreshAsync(
        double minLatitude,
        double minLongitude,
        double maxLatitude,
        double maxLongitude,
        CancellationToken cancellationToken)
    {
        IsLoading = true;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the observable collections
            // are changed from that context after each await.
            var recordTypeIds = await GetPointRecordTypeIdsAsync().ConfigureAwait(true);

            // Nothing to query against if there are no record types with a geospatial point trait
            if (recordTypeIds.Length == 0)
            {
                _allRecords.Clear();
                IsResultLimited = false;
                RefreshTypeNames();
                ApplyFilters();
                return;
            }

            // One more than the cap is requested so that overflow can be detected. If 201 rows
            // come back, IsResultLimited is true. If exactly 200 come back, it stays false.
            var query = new RecordQuery
            {
                Limit = MaxRecords + 1,
                RecordTypeFilters = recordTypeIds,
                TraitFilters =
                [
                    new TraitFilter(null, "Viewport")
                    {
                        // The viewport is passed as a serialized bounding box in the filter
                        // metadata under the "GeoSpatialQuery" key.
                        ChainLogic = LogicOperator.And,
                        Comparison = Comparison.Equal,
                        TraitDataType = DataType.GeoSpatial,
                        MetaData = new Dictionary<string, string>
                        {
                            ["GeoSpatialQuery"] = new GeoSpatialQuery
                            {
                                MinLatitude = minLatitude,
                                MinLongitude = minLongitude,
                                MaxLatitude = maxLatitude,
                                MaxLongitude = maxLongitude,
                            }.Serialize(),
                        },
                    },
                ],
            };

            var records = await _storage.SearchRecords(query, cancellationToken).ConfigureAwait(true);
            // If the search finished after a newer update cancelled it, the refresh stops here and
            // leaves the current lists untouched.
            if (cancellationToken.IsCancellationRequested)
                return;

            // This is a first estimate. The loop below can also set it when 200 usable points are
            // already collected.
            IsResultLimited = records.Count > MaxRecords;

            _allRecords.Clear();
            foreach (var record in records)
            {
                if (record.BoundingBox is null)
                    continue;

                // Results can include records of types without point traits. The shared cache
                // keeps this check from fetching traits again for types it has already seen.
                if (!await IsPointRecordTypeAsync(record.RecordType, _pointRecordTypes).ConfigureAwait(true))
                    continue;

                // Checked again after each await, because a newer viewport update can cancel this
                // refresh partway through the loop.
                if (cancellationToken.IsCancellationRequested)
                    return;

                // A null point, from missing or unreadable data, drops the record.
                // ResolvePointAsync has already logged any failure.
                var point = await ResolvePointAsync(record).ConfigureAwait(true);
                if (point is null)
                    continue;

                // For example, with 201 usable records, the 201st arrives when 200 are already
                // stored. It is dropped and the result is marked as limited.
                if (_allRecords.Count == MaxRecords)
                {
                    IsResultLimited = true;
                    break;
                }

                // The point's Y and X are passed in that order. UseSelectedRecordAsync later reads
                // them back as Latitude and Longitude.
                _allRecords.Add(new RecordPickerItemViewModel(record, point.Y, point.X));
            }

            // RefreshTypeNames may reset SelectedTypeFilter, and that reset triggers its own
            // ApplyFilters. The call after it then filters with the final state.
            RefreshTypeNames();
            ApplyFilters();
        }
        catch (OperationCanceledException)
        {
            // A newer viewport update superseded this one
        }
        catch (Exception ex)
        {
            // On other failures the error is logged and the previous lists stay as they were.
            _logger.LogError(ex, "Failed to load records for GCP record picker");
        }
        finally
        {
            // Runs on every path, including the early returns and cancellation.
            IsLoading = false;
        }
    }

    /// <summary>
    /// The ids of record types able to be queried; record types whose geospatial trait holds points.
    /// The result is cached for the lifetime of the view model.
    /// </summary>
    private async Task<string[]> GetPointRecordTypeIdsAsync()
    {
        if (_pointRecordTypeIds is not null)
            return _pointRecordTypeIds;

        // Inside RefreshAsync a failure here is logged and the list is left unchanged.
        var recordTypes = await _storage.GetRecordTypes().ConfigureAwait(true);

        // Record types that are group parents are skipped
        var groupParentIds = recordTypes
            .Where(t => t.GroupParentId is not null)
            .Select(t => t.GroupParentId)
            .ToHashSet();

        // Types named as another type's GroupParentId are skipped. For example, if type B has
        // GroupParentId A, then A is left out and B is still checked.
        var ids = new List<string>();
        foreach (var recordType in recordTypes)
        {
            if (groupParentIds.Contains(recordType.Id))
                continue;

            if (await IsPointRecordTypeAsync(recordType, _pointRecordTypes).ConfigureAwait(true))
                ids.Add(recordType.Id);
        }

        // Stored and returned in one step, so later refreshes take the early return above.
        return _pointRecordTypeIds = [.. ids];
    }

    private static async Task<bool> IsPointRecordTypeAsync(RecordType recordType, Dictionary<string, bool> cache)
    {
        // A cache hit avoids the FetchRecordTypeTraits call.
        if (cache.TryGetValue(recordType.Id, out var result))
            return result;

        var traits = await recordType.FetchRecordTypeTraits().ConfigureAwait(true);
        // Only the first geospatial trait is examined. The result is true only when its ValueType
        // equals the Point value. With no geospatial trait the expression is null, which is not an
        // int, so the result is false.
        result = traits.FirstOrDefault(t => t.Trait?.DataType is DataType.GeoSpatial)?.Trait.ValueType
                 is (int)GeoSpatialValueTypes.Point;

        // False results are cached too, so a type without points is never checked again.
        cache[recordType.Id] = result;
        return result;
    }

    private async Task<Point2D> ResolvePointAsync(Record record)
    {
        try
        {
            var data = await record.FetchGeoSpatialTraitData().ConfigureAwait(true);
            // Takes the first non-null GeoValue across all geospatial trait entries of the record.
            var geoValue = data?.Select(d => d.TraitData.GeoValue).FirstOrDefault(v => v is not null);

            return geoValue?.DeserializePoint();
        }
        catch (Exception ex)
        {
            // Any read or deserialize failure is logged as a warning and returns null, so one bad
            // record cannot abort the whole refresh.
            _logger.LogWarning(ex, "Could not read a point from record {RecordName}; it will not be offered as a GCP", record.Name);
            return null;
        }
    }

    private Task UseSelectedRecordAsync()
    {
        // Does nothing when no record is selected.
        if (SelectedRecord is { } selected)
            _useRecord(selected.Latitude, selected.Longitude, selected.Record);

        return Task.CompletedTask;
    }

    private void RefreshTypeNames()
    {
        // The names are deduplicated and sorted with the default string comparer, so each type
        // appears once in a stable order.
        var names = _allRecords
            .Select(r => r.RecordTypeName)
            .Distinct()
            .OrderBy(n => n)
            .ToList();

        RecordTypeNames.Clear();
        foreach (var name in names)
            RecordTypeNames.Add(name);

        // Clear a type filter that no longer matches anything in view
        if (SelectedTypeFilter is not null && !names.Contains(SelectedTypeFilter))
            SelectedTypeFilter = null;
    }

    /// <summary>
    /// The type filter matches exact names. The text filter is a case-insensitive substring match
    /// on Name and is ignored when blank or whitespace. Once text is present, records with a null
    /// Name never match.
    /// </summary>
    private void ApplyFilters()
    {
        IEnumerable<RecordPickerItemViewModel> filtered = _allRecords;

        if (SelectedTypeFilter is not null)
            filtered = filtered.Where(r => r.RecordTypeName == SelectedTypeFilter);

        if (!string.IsNullOrWhiteSpace(FilterText))
            filtered = filtered.Where(r => r.Name?.Contains(FilterText, StringComparison.OrdinalIgnoreCase) ?? false);

        var results = filtered.ToList();

        Records.Clear();
        foreach (var record in results)
            Records.Add(record);

        // A selection hidden by the new filters is dropped, which also disables UseRecordCommand.
        if (SelectedRecord is not null && !results.Contains(SelectedRecord))
            SelectedRecord = null;
    }
}
