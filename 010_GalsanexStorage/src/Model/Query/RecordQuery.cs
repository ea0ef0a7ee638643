using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model.Query;
/// <summary>
/// A query that selects records.
/// </summary>
public record RecordQuery
{
    /// <summary>
    /// The search string for active records.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? SearchString
    {
        get => _searchString;
        init
        {
            _searchString = value;
            // Resetting the cache here matters for `with` copies, because the record copy
            // constructor also copies the cached split, and a new SearchString must not reuse the
            // old words.
            _splitSearchString = default!;
        }
    }

    private readonly string? _searchString;

    /// <summary>
    /// The sort options.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public SortOption? SortOption { get; init; }

    /// <summary>
    /// The Current Active Record Id. Not all searches have a current active
    /// record, and it's often just a name search against the database.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? RecordId { get; init; }

    /// <summary>
    /// Sort results by timestamps in Descending order.
    /// </summary>
    public bool Descending { get; init; } = false;

    /// <summary>
    /// Limits the number of results that will be returned.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public int? Limit { get; init; }

    /// <summary>
    /// Sort results starting with the provided date/time.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? StartDate { get; init; }

    /// <summary>
    /// Sort results ending with the provided date/time.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? EndDate { get; init; }

    /// <summary>
    /// Sort results by timestamps in a relative date range before and after here,
    /// which overrides either, or both of StartDate and EndDate.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public DateTimeOffset? RelativeDate { get; init; }

    /// <summary>
    /// Record type Ids to filter on
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string[]? RecordTypeFilters { get; set; }

    /// <summary>
    /// User Ids to filter on
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string[]? UserFilters { get; init; }

    /// <summary>
    /// Trait Filters
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public TraitFilter[]? TraitFilters { get; init; }

    /// <summary>
    /// Whether completed tasks are included
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IncludeCompletedTasks { get; init; }

    /// <summary>
    /// Exclude child sections
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? ExcludeSubsections { get; init; }

    /// <summary>
    /// Searching just record names
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public bool RecordNameSearch { get; init; } = false;

    /// <summary>
    /// Searches for records asynchronously while consuming a cancellation
    /// token to signify when the token has been interrupted.
    /// </summary>
    /// <param name="storage">The storage object to use to perform the query operation</param>
    /// <param name="token">The cancellation token, if the query should be cancelled before completing.</param>
    /// <returns>A task representing the asynchronous operation. Results will be a list
    /// of records based on the filter parameters of the query.</returns>
    public Task<IReadOnlyList<Record>> ExecuteAsync(IDataStorage storage, CancellationToken? token = default)
      => storage.SearchRecords(this, token ?? CancellationToken.None);

    /// <summary>
    /// Split search strings
    /// </summary>
    [JsonIgnore]
    public string[] SplitSearchStrings => _splitSearchString ?? (_splitSearchString = SplitSearchString(SearchString));

    /// <summary>
    /// Whether this record is a task or not.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsTask { get; init; }

    /// <summary>
    /// Whether this record is a complete task or not.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? IsComplete { get; init; }

    /// <summary>
    /// Meta Data Query support
    /// </summary>
    [JsonIgnore]
    public QueryMetaData? QueryMetaData { get; set; }

    /// <summary>
    /// A list of metadata keys.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string[]? MetaDataKeys { get; init; }

    /// <summary>
    /// Whether this record should have a custom journal style, this means
    /// either heading, sub heading, quote, idea, prompt, or somesuch.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? HasCustomStyle { get; init; }

    /// <summary>
    /// The parent of a subsection.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? SubsectionParentId { get; init; }

    /// <summary>
    /// Limits the results to the records with these ids (a hand-picked selection).
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string[]? SelectedRecordIds { get; init; }

    /// <summary>
    /// Whether this query asks for the same records as another. Every criterion is compared, arrays
    /// item by item; the limit counts only with <paramref name="includeLimit"/>, and
    /// <paramref name="traitFilterFilterOut"/>, when given, picks the trait filters that are compared.
    /// The result metadata (QueryMetaData) is not a criterion.
    /// </summary>
    public bool Matches(RecordQuery? other, bool includeLimit = true, Func<TraitFilter, bool>? traitFilterFilterOut = null)
    {
        if (other is null)
            return false;

        static bool Same<T>(IEnumerable<T>? left, IEnumerable<T>? right) =>
            (left ?? []).SequenceEqual(right ?? []);

        IEnumerable<TraitFilter> Filters(RecordQuery query) =>
            traitFilterFilterOut is null ? query.TraitFilters ?? [] : (query.TraitFilters ?? []).Where(traitFilterFilterOut);

        return (!includeLimit || Limit == other.Limit)
               && SearchString == other.SearchString
               && SortOption == other.SortOption
               && RecordId == other.RecordId
               && Descending == other.Descending
               && StartDate == other.StartDate
               && EndDate == other.EndDate
               && RelativeDate == other.RelativeDate
               && Same(RecordTypeFilters, other.RecordTypeFilters)
               && Same(UserFilters, other.UserFilters)
               && Same(Filters(this), Filters(other))
               && IncludeCompletedTasks == other.IncludeCompletedTasks
               && ExcludeSubsections == other.ExcludeSubsections
               && RecordNameSearch == other.RecordNameSearch
               && IsTask == other.IsTask
               && IsComplete == other.IsComplete
               && Same(MetaDataKeys, other.MetaDataKeys)
               && HasCustomStyle == other.HasCustomStyle
               && SubsectionParentId == other.SubsectionParentId
               && Same(SelectedRecordIds, other.SelectedRecordIds);
    }

    /// <summary>
    /// Converts the record type filters to an array of <see cref="RecordType"/>
    /// </summary>
    /// <returns>The array of <see cref="RecordType"/></returns>
    public async Task<RecordType[]?> GetRecordTypeFilters(ITemplateStorage storage)
    {
        // If it's null, return null.
        if (RecordTypeFilters is null) { return null; }

        // Get the record types
        List<RecordType> recordTypes = new List<RecordType>();
        // Lookups run one at a time, so the result keeps the order of RecordTypeFilters.
        foreach (var type in RecordTypeFilters)
        {
            var item = await storage.LookupAsync<RecordType>(type);
            // An id with no matching template is dropped. Non-empty filters can therefore produce
            // an empty array, which differs from the null returned when no filters are set.
            if (item is { })
            {
                recordTypes.Add(item);
            }
        }

        // Return the array
        return recordTypes.ToArray();
    }

    /// <summary>
    /// The split is filled lazily on the first read of SplitSearchStrings and stays null until
    /// then. Two threads reading at once may each compute it, but they get equal arrays.
    /// </summary>
    private string[] _splitSearchString = default!;

    private static string[] SplitSearchString(string? searchString)
    {
        string[]? splitWords = null;
        // A null, empty or whitespace-only search string skips the split and yields no words.
        if (!string.IsNullOrWhiteSpace(searchString))
        {
            // Only the space character separates words, so tabs and newlines stay inside a word.
            // Runs of spaces leave empty entries, which are dropped: "  red  fox " gives ["red",
            // "fox"].
            splitWords = searchString.Split(' ')
                .Where(s => !string.IsNullOrEmpty(s)).ToArray();
        }

        // Callers always get an array, never null, so they can enumerate without a null check.
        return splitWords ?? Array.Empty<string>();
    }
}
