/*
 * Turns one record into a table row: one display text, one cell view model and, where data exists,
 * one trait-data entry per column header. CreateRow, driven by the base row class, reuses the
 * cached texts while their count still matches the headers and otherwise calls CreateRowAsync.
 * CreateRowAsync fetches the record's data once, picks a value source for each header, and records
 * the texts in _rowCells, the data in _traitData and the cells in Cells. ResetRow and Dispose
 * clear these and dispose the cells. Equality and hashing go by the record's Id and the built
 * texts.
 */
using DynamicData;
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Data;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using DorneBex.Gis;
using Microsoft.Extensions.Logging;
using SQLite;
using Galsanex.Model;
using Galsanex.ViewModel.TraitDataValues;
using Galsanex.ViewModel.TraitDataValues.Renderers;

namespace Galsanex.ViewModel;

public partial class RecordRowData : RowDataViewModel<Record>, IEquatable<RecordRowData>
{
    /// <summary>
    /// Cached cell texts in header order; null means the row has not been built or was reset.
    /// BlankRow sets it before any value is fetched, so IsRowLoaded is true while a build is still
    /// running.
    /// </summary>
    private List<string>? _rowCells;

    /// <summary>
    /// Only this constructor sets Result; rows made with the other constructor have no search
    /// query, so SortDate falls back to the record date.
    /// </summary>
    public RecordRowData(RecordViewModel record, IReadOnlyList<RecordDataColumnHeader> headers)
        : this(record.Storage, record.Record, headers)
    {
        Result = record;
    }

    /// <summary>
    /// Holds an entry only for headers that resolved to data; headers with no data still get a cell
    /// but no entry here.
    /// </summary>
    private readonly Dictionary<RecordDataColumnHeader, (RecordData TraitData, ITraitDataValueProvider Traits)> _traitData = new();

    /// <summary>
    /// The base call runs before the null check, so a null storage reaches the base with a null
    /// logger before the ArgumentNullException is thrown.
    /// </summary>
    public RecordRowData(IProjectStorage dataStorage, Record record, IReadOnlyList<RecordDataColumnHeader> headers)
        : base(record, headers.Select(GetDisplayName).ToList(), dataStorage?.Logger)
    {
        Storage = dataStorage ?? throw new ArgumentNullException(nameof(dataStorage));
        Headers = headers;
    }

    /// <summary>
    /// Cells are disposed before the base, so they are released even if the base disposal fails.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (Cells is not null)
        {
            foreach (var cell in Cells)
            {
                cell.Dispose();
            }
        }

        base.Dispose(disposing);
    }

    public RecordViewModel? Result { get; }
    public IProjectStorage Storage { get; }

    public IReadOnlyList<RecordDataCellViewModel>? Cells { get; private set; }
    public IReadOnlyList<RecordDataColumnHeader> Headers { get; private set; }

    /// <summary>
    /// Uses the search query's sort option when one is set. The User option sorts by record date,
    /// as do a row with no query or no option and any other option (a name order, the calendar's
    /// date range).
    /// </summary>
    public DateTime? SortDate
    {
        get
        {
            if (Result?.SearchQuery?.SortOption.HasValue == true)
            {
                return Result.SearchQuery.SortOption.Value switch
                {
                    SortOption.RecordDate => RowKey.Date.LocalDateTime,
                    SortOption.Created => RowKey.LocalCreated.LocalDateTime,
                    SortOption.Updated => RowKey.LocalUpdated.LocalDateTime,
                    SortOption.User => RowKey.Date.LocalDateTime,
                    _ => RowKey.Date.LocalDateTime
                };
            }

            return RowKey.Date.LocalDateTime;
        }
    }

    /// <summary>
    /// The Date column's value: the sort date, as the List shows it.
    /// </summary>
    protected virtual DateTime? DateColumnValue => SortDate;

    /// <summary>
    /// True once a build has started or a cached row exists; ResetRow sets it back to false.
    /// </summary>
    public bool IsRowLoaded => _rowCells is not null;

    public string? this[RecordDataColumnHeader header]
    {
        get
        {
            // Looks up the header's position in Headers and uses it to index the built texts, so
            // both lists must share one order.
            var headerIndex = Headers.IndexOf(header);
            if (headerIndex >= 0 && headerIndex < Row.Count)
            {
                return Row[headerIndex];
            }
            else
            {
                Logger.LogWarning($"No header matched {header.Text} ({header.Path?.TraitPath}). Row count: {Row.Count} Header count: {Headers.Count} header Index: {headerIndex} RecordType: {RowKey.RecordType.Name} Record: {RowKey.Name}");
                // A missing header (-1) or index 0 returns null at once; a larger index re-applies
                // the current headers and retries only if the row has since grown past that index,
                // so the recursion ends.
                if (headerIndex > 0)
                {
                    UpdateHeader(Headers);
                    if (Row.Count > headerIndex)
                    {
                        return this[header];
                    }
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Checks run cheapest first: Id, cell count, record, header count, then each text. Two rows
    /// that were never built compare equal if their records and header counts match.
    /// </summary>
    public bool Equals(RecordRowData? other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (!string.Equals(RowKey.Id, other.RowKey.Id))
        {
            return false;
        }

        if (Cells?.Count != other.Cells?.Count)
        {
            return false;
        }

        if (RowKey != other.RowKey)
        {
            return false;
        }

        if (Headers?.Count != other.Headers?.Count)
        {
            return false;
        }

        if (_rowCells?.Count != other._rowCells?.Count)
        {
            return false;
        }

        if (_rowCells is not null)
        {
            for (var i = 0; i < _rowCells.Count; i++)
            {
                if (other._rowCells is null || _rowCells[i] != other._rowCells[i])
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Fills one null per header and stores the list as the cache, so the row is filled in place by
    /// CreateRowAsync.
    /// </summary>
    private List<string> BlankRow(IReadOnlyList<RecordDataColumnHeader> headers)
    {
        _rowCells = Enumerable.Repeat((string?)null, headers.Count).ToList();
        return _rowCells;
    }

    /// <summary>
    /// Only related-trait columns get a two-line name: the trait's abbreviation, else its name,
    /// else its path, then a line break and the header text. For example, abbreviation "pH" and
    /// text "Mean" give "pH" on one line and "Mean" on the next. Every other type returns the text.
    /// </summary>
    private static string? GetDisplayName(RecordDataColumnHeader? header)
    {
        if (header == null) return null;

        switch (header.Type)
        {
            case RecordColumnHeaderType.Trait:
                return header.Text;
            case RecordColumnHeaderType.Date:
                return header.Text;
            case RecordColumnHeaderType.RelatedTrait:
                return $"{header.Path?.Trait?.MetaData?.Abbreviation ?? header.Path?.Trait?.Name ?? header.Path?.TraitPath}{Environment.NewLine}{header.Text}";
            case RecordColumnHeaderType.User:
                return header.Text;
            case RecordColumnHeaderType.RecordName:
                return header.Text;
            case RecordColumnHeaderType.ExplodedTrait:
                return header.Text;
            default:
                return header.Text;
        }
    }

    /// <summary>
    /// Replaces the headers and passes their texts, not the two-line display names, to the base
    /// class.
    /// </summary>
    public void UpdateHeader(IReadOnlyList<RecordDataColumnHeader> tableHeader)
    {
        Headers = tableHeader;
        InvalidateHeader(tableHeader.Select((h) => h.Text).ToArray());
    }

    /// <summary>
    /// Drops the cache, the trait data and the cells, so the next CreateRow builds everything
    /// again.
    /// </summary>
    public override void ResetRow()
    {
        base.ResetRow();
        _rowCells = null;
        _traitData.Clear();
        if (Cells is not null)
        {
            foreach (var cell in Cells)
            {
                cell.Dispose();
            }
        }

        Cells = null;
    }

    public RecordData? GetTraitData(string header)
    {
        // Matches on header text; with duplicate texts the first header wins, and no match gives
        // null.
        return GetTraitData(Headers.FirstOrDefault(h => h.Text == header));
    }

    public RecordData? GetTraitData(RecordDataColumnHeader? header)
    {
        if (header is null || !_traitData.ContainsKey(header))
        {
            return null;
        }
        return _traitData[header].TraitData;
    }

    public IEnumerable<(RecordDataColumnHeader, RecordData)> GetTraitData()
    {
        return _traitData.Select((kv) => new ValueTuple<RecordDataColumnHeader, RecordData>(kv.Key, kv.Value.TraitData));
    }

    /// <summary>
    /// The index is not range-checked here; it must be a valid position in Headers.
    /// </summary>
    public double GetWeight(int headerIndex)
    {
        return Headers[headerIndex].Weight;
    }

    public override bool Equals(object? obj)
    {
        if (obj is null)
        {
            return false;
        }

        if (ReferenceEquals(this, obj))
        {
            return true;
        }

        if (obj.GetType() != GetType())
        {
            return false;
        }

        return Equals((RecordRowData)obj);
    }

    /// <summary>
    /// Hashing by Id alone agrees with Equals, which requires equal Ids.
    /// </summary>
    public override int GetHashCode()
    {
        return RowKey.Id.GetHashCode();
    }

    public static bool operator ==(RecordRowData? left, RecordRowData? right)
    {
        // The static object.Equals handles null on either side before calling the overridden
        // Equals.
        return Equals(left, right);
    }

    public static bool operator !=(RecordRowData? left, RecordRowData? right)
    {
        return !Equals(left, right);
    }

    protected override async Task<List<string>> CreateRow()
    {
        // Display names are recomputed on every call, so a header change is seen before the cache
        // is checked.
        AllHeaders = Headers.Select(GetDisplayName).ToArray();
        // A cache of a different length than the headers is discarded and rebuilt rather than
        // patched.
        if (_rowCells is not null
            && _rowCells.Count == AllHeaders.Count)
        {
            return _rowCells;
        }
        else
        {
            _rowCells = null;
        }

        return await CreateRowAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Builds one text and one cell per header. Record columns read the record itself; a trait
    /// column takes the record's data for its trait, a related trait column the data found along
    /// its path; an exploded column shows one part of a geometry, the WKT column its shape text.
    /// With loadCells the cells' renderers are loaded as well.
    /// </summary>
    public async Task<List<string>> CreateRowAsync(bool loadCells = true)
    {
        var row = BlankRow(Headers);
        var cells = new List<RecordDataCellViewModel>(Headers.Count);
        // The record's data is fetched once and shared by all trait columns; related traits are
        // fetched per header through their path.
        var recordData = await RowKey.FetchRecordData().ConfigureAwait(false);
        _traitData.Clear();

        for (var i = 0; i < Headers.Count; i++)
        {
            var header = Headers[i];
            // Trait and exploded columns take the first data item whose trait Id equals the
            // header's; record columns have no data.
            RecordData? data = header.Type switch
            {
                RecordColumnHeaderType.Trait or RecordColumnHeaderType.ExplodedTrait => recordData.FirstOrDefault(d => d.Trait?.Id == header.Trait?.Id),
                RecordColumnHeaderType.RelatedTrait => await header.GetValue(Storage, RowKey).ConfigureAwait(false),
                _ => null
            };

            ITraitDataValueProvider provider;
            switch (header.Type)
            {
                case RecordColumnHeaderType.RecordName:
                    provider = CreateValueProvider(RowKey.Name);
                    break;
                case RecordColumnHeaderType.Date:
                    // The "g" format gives the short date and time; the raw value keeps the
                    // DateTime itself.
                    provider = CreateValueProvider(DateColumnValue?.ToString("g"), DateColumnValue);
                    break;
                case RecordColumnHeaderType.User:
                    // A record with no owner gives a null text.
                    provider = CreateValueProvider((await RowKey.FetchOwnedBy().ConfigureAwait(false))?.Name);
                    break;
                case RecordColumnHeaderType.RecordMetaData:
                    provider = CreateValueProvider(header.ExplodedIndex switch
                    {
                        RecordMetaDataExplodedIndex.NameIndex => RowKey.Name,
                        RecordMetaDataExplodedIndex.IdIndex => RowKey.Id,
                        RecordMetaDataExplodedIndex.CreatedIndex => RowKey.LocalCreated.LocalDateTime.ToString("g"),
                        RecordMetaDataExplodedIndex.UpdatedIndex => RowKey.LocalUpdated.LocalDateTime.ToString("g"),
                        _ => null
                    });
                    break;
                // Only geometry data reaches this case; an exploded header over other data falls
                // to the default case.
                case RecordColumnHeaderType.ExplodedTrait when data is RecordData<GeoSpatialTraitData> geoData:
                    var value = header.IsWktHeader()
                        ? GetWktValue(geoData.TraitData)
                        : await TraitDataRenderer.GetExplodedTraitValue(geoData, header.ExplodedIndex!.Value, Storage).ConfigureAwait(false);
                    provider = GetTraitDataProvider(header.ExplodedIndex!.Value, geoData, value);
                    break;
                // A shape keeps no display text: its column shows what its renderer shows (the
                // point's coordinates, the line's or area's measure).
                case RecordColumnHeaderType.Trait when data is RecordData<GeoSpatialTraitData> geoData:
                    // The renderer is loaded to read its display text and disposed when the block
                    // ends.
                    using (var renderer = TraitDataRenderer.Create(geoData, Storage, false)!)
                    {
                        await renderer.LoadAsync().ConfigureAwait(false);
                        provider = GetTraitDataProvider(data, renderer.DisplayValue);
                    }
                    break;
                default:
                    provider = GetTraitDataProvider(data, data?.DisplayValue);
                    break;
            }

            // The row takes the provider's text, so a column with no data gets a null text.
            row[i] = provider.DisplayValue;
            if (data is not null)
            {
                _traitData[header] = (data, provider);
            }

            cells.Add(new RecordDataCellViewModel(this, header, data, provider));
        }

        Cells = cells;
        // Cells are loaded one after another, after Cells has been set.
        if (loadCells)
        {
            foreach (var cell in cells)
            {
                await cell.LoadViewModelAsync().ConfigureAwait(false);
            }
        }

        return row;
    }

    /// <summary>
    /// Returns an empty string here; a derived class can override it to give the geometry's WKT
    /// text.
    /// </summary>
    protected virtual string GetWktValue(GeoSpatialTraitData geoTraitData)
    {
        return string.Empty;
    }

    /// <summary>
    /// Keeps the text as given but reports an empty or whitespace text as a null raw value.
    /// </summary>
    private static TraitDataValueProvider CreateValueProvider(string displayValue)
    {
        return new TraitDataValueProvider(displayValue, () =>
        {
            if (!string.IsNullOrWhiteSpace(displayValue))
                return displayValue;
            else
                return null;
        });
    }

    /// <summary>
    /// The raw value is computed only when asked for, by creating a renderer then; without data
    /// both the text and the raw value are null.
    /// </summary>
    private ITraitDataValueProvider GetTraitDataProvider(RecordData? data, string traitDisplayValue)
    {
        if (data is not null)
        {
            return new TraitDataValueProvider(traitDisplayValue, () =>
            {
                var renderer = TraitDataRenderer.Create(data, Storage, false);
                return renderer.GetRawValue();
            });
        }
        return new TraitDataValueProvider(null, () =>
        {
            return null;
        });
    }

    /// <summary>
    /// Reports the given object as the raw value, apart from the display text.
    /// </summary>
    private static TraitDataValueProvider CreateValueProvider(string? displayValue, object? value)
    {
        return new TraitDataValueProvider(displayValue, () => value);
    }

    /// <summary>
    /// The exploded part's renderer is created only when the raw value is requested.
    /// </summary>
    private ITraitDataValueProvider GetTraitDataProvider(int explodedIndex, RecordData<GeoSpatialTraitData> rowData, string value)
    {
        return new TraitDataValueProvider(value, () =>
        {
            if(rowData == null) return null;

            var renderer = TraitDataRenderer.GetExplodedTraitRenderer(rowData, explodedIndex, Storage, Logger);
            return renderer.GetRawValue();
        });
    }

    /// <summary>
    /// Lets code outside the class raise a change notification for the named property.
    /// </summary>
    public void RaisePropertyChanged(string propertyName)
    {
        OnPropertyChanged(propertyName);
    }
}
