using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Query;
using Newtonsoft.Json;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.Storage.Template;

namespace Galsanex.Storage.Model.Query;

/// <summary>
/// The class used to perform common operations of the <see cref="Record" /> type using <see cref="RecordQuery" />s.
/// </summary>
internal static class RecordQueryHelper
{
    /// <summary>
    /// Searches this <see cref="DataStorage"/> for <see cref="Record"/>s that match the provided <paramref name="queryData"/>.
    /// </summary>
    /// <param name="dataStorage">The <see cref="DataStorage" /> that is to be searched for.</param>
    /// <param name="queryData">Any additional parameters for querying for these <see cref="Record" />s.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation</param>
    public static Task<IReadOnlyList<Record>> Search(this DataStorage dataStorage, RecordQuery queryData, CancellationToken? token = null)
        => queryData.Search(dataStorage, token);

    /// <summary>
    /// Combines a list of provided <see cref="Expression" />s to be logically OR'd together
    /// </summary>
    /// <param name="expressions"></param>
    /// <typeparam name="T"></typeparam>
    /// <returns></returns>
    public static Expression<Func<T, bool>> Or<T>(this IEnumerable<Expression<Func<T, bool>>> expressions)
    {
        var param = Expression.Parameter(typeof(T));

        var body = expressions
            .Select(a => a.Body)
            .Aggregate(Expression.OrElse);

        return Expression.Lambda<Func<T, bool>>(body, param);
    }

    /// <summary>
    /// Searches the provided <paramref name="storage"/> for any <see cref="Record"/>s that match the provided <paramref name="queryData"/>
    /// </summary>
    /// <param name="queryData">The <see cref="RecordQuery" /> containing all of the parameters upon which to query.</param>
    /// <param name="storage">The <see cref="DataStorage" /> that is to be searched for.</param>
    /// <param name="token">A cancellation token that can be used to cancel the operation</param>
    public static async Task<IReadOnlyList<Record>> Search(this RecordQuery queryData, DataStorage storage, CancellationToken? token = null)
    {
        var query = storage.RecordTable.CreateQuery();

        if (queryData.Limit != null)
            query = query.Take(queryData.Limit.Value);
        else
        {
            // Count-only and bounding-box-only requests need the whole result set, so they are the
            // only paths that do not get the default cap of 1000.
            if (queryData.QueryMetaData?.CountOnly != true)
            {
                var boundaryQueryOptions = queryData.QueryMetaData?.BoundingBoxQueryOptions;
                if (boundaryQueryOptions == null || boundaryQueryOptions != BoundingBoxQueryOptions.BoundingBoxOnly)
                {
                    storage.Logger.Debug("TODO: remove artificial limit on all queries");
                    query = query.Take(DataStorage.DefaultQueryLimit);
                    // Limit is copied into the query data so the paging loop and LimitHit below
                    // compare against the same cap that the SQL Take used.
                    queryData = queryData with
                    {
                        Limit = DataStorage.DefaultQueryLimit
                    };
                }
            }
        }

        if (queryData.RecordId != null)
            query = query.Where(r => r.TraitDataJson.Contains(queryData.RecordId));

        if (queryData.SelectedRecordIds is { Length: > 0 } selectedRecordIds)
            query = query.Where(r => selectedRecordIds.Contains(r.Id));

        if (queryData.HasCustomStyle == true)
            query = query.Where(r => r.Style != null);

        var start = queryData.StartDate;
        var end = queryData.EndDate;

        if (queryData.RelativeDate != null)
        {
            // Only dates that were set are shifted; a missing start or end stays open-ended.
            start = start?.AdjustToRelativeDate(queryData.RelativeDate.Value);
            end = end?.AdjustToRelativeDate(queryData.RelativeDate.Value);
        }

        if (end != null)
            query = query.Where(r => r.RecordDate <= end);

        if (start != null)
            query = query.Where(r => r.RecordDate >= start);

        // Allow the option to specify that we don't want to include subsections in the output
        if (queryData.ExcludeSubsections == true)
            query = query.Where(r => r.SubsectionParentId == null);

        query = queryData.IsComplete switch
        {
            true => query.Where(r => r.Archived == true),
            false => query.Where(r => r.Archived == null || r.Archived == false),
            _ => query
        };

        // Note, if for whatever reason we didn't want to include completed tasks in the results,
        // it's here that we exclude -- recommended that all calls actually remove these unless we
        // actually end up needing to include them.
        if (queryData.IncludeCompletedTasks == false)
            query = query.Where(r => r.Archived == null || r.Archived == false);

        // Each word must match on its own, so the words are ANDed. Single-character name searches
        // use a prefix match so that one letter does not match almost every name.
        if (queryData.SplitSearchStrings.Length > 0)
        {
            foreach (var searchString in queryData.SplitSearchStrings)
            {
                if (queryData.RecordNameSearch && searchString.Length == 1)
                    query = query.Where(r => r.Name.StartsWith(searchString));
                else
                {
                    // The text is escaped as a JSON string literal with the quotes trimmed, so it
                    // can match inside the raw TraitDataJson. For example, a"b becomes a\"b.
                    var escapedSearchString = JsonConvert.ToString(searchString).Trim('"');
                    query = queryData.RecordNameSearch switch
                    {
                        false => query.Where(r => r.Name.Contains(searchString) || r.TraitDataJson.Contains(escapedSearchString) || r.Name.Contains(searchString.ToLowerInvariant())),
                        _ => query.Where(r => r.Name.Contains(searchString) || r.Name.Contains(searchString.ToLowerInvariant()))
                    };
                }
            }
        }

        //
        // The way this query works, we filter by form types up front by targeting a single record type, or multiple
        // record types. The latter will target the exact equality, therefore the only way to guarantee that we
        // include all child types of the targeted type is to ensure that 'GetLeafForms' is run on each targeted type, such that the leafs are targeted specifically.
        if (queryData.RecordTypeFilters is { Length: > 0 })
        {
            var recordTypeFilters = new List<RecordType>();
            foreach (var filter in queryData.RecordTypeFilters)
            {
                var type = await storage.LookupAsync<RecordType>(filter);

                if (type != null)
                {
                    try
                    {
                        recordTypeFilters.AddRange(await storage.GetLeafForms(type));
                    }
                    catch (Exception e)
                    {
                        storage.Logger.Warn($"Could not query leaf forms of { filter } due to error: { e }");
                    }
                }
                else
                {
                    storage.Logger.Warn($"No record types matching { filter }");
                }
            }

            // Every requested type was unknown or failed to expand. An empty result is returned on
            // purpose; dropping the filter would instead return all records.
            if (recordTypeFilters.Count == 0)
            {
                storage.Logger.Debug($"Explicitly searching for no matching record types");
                return Array.Empty<Record>();
            }

            try
            {
                if (recordTypeFilters.Count > 1)
                {
                    // Several requested types can share leaf types, so duplicates are removed
                    // before the OR is built.
                    recordTypeFilters = recordTypeFilters.Distinct().ToList();
                    var expressions = new List<Expression<Func<RecordEntity, bool>>>();
                    foreach (var formFilter in recordTypeFilters)
                    {
                        // When IsTask is true, non-task leaf types are left out of the OR. If none
                        // are left, Or aggregates an empty list and throws, and the catch below
                        // turns that into an empty result.
                        if (queryData.IsTask != true || formFilter.IsTask)
                            expressions.Add(r => r.RecordTypeId == formFilter.Id);
                    }
                    query = query.Where(Or(expressions));
                }
                else
                {
                    foreach (var formFilter in recordTypeFilters)
                    {
                        if (queryData.IsTask != true || formFilter.IsTask)
                            query = query.Where(r => r.RecordTypeId == formFilter.Id);
                        else
                            return Array.Empty<Record>();
                    }
                }
            }
            catch (Exception e)
            {
                storage.Logger.Warn("RecordQuery.Search: RecordTypeFilter Failed", e);
                return Array.Empty<Record>();
            }
        }
        else if (queryData.IsTask == true)
        {
            // Task types are found by a raw substring match on the serialized metadata. This
            // relies on the exact JSON spelling "task":true with no whitespace.
            var rt = await storage.RecordTypeTable.Where(t =>
                    t.MetaDataString.Contains("\"task\":true"))
                .ToListAsync();

            // A task-only query with no task types can match nothing, so it returns an empty
            // result before touching records.
            if (rt.Count == 0)
            {
                storage.Logger.Warn($"Query was for task record types, but none exist");
                return Array.Empty<Record>();
            }

            var conditionals = new List<Expression<Func<RecordEntity, bool>>>();
            foreach (var formFilter in rt)
                conditionals.Add(r => r.RecordTypeId == formFilter.Id);

            query = conditionals.Count switch
            {
                > 1 => query.Where(conditionals.Or()),
                1 => query.Where(conditionals[0]),
                _ => query
            };
        }

        //////
        //////
        ////// TRAIT DATA FILTERS
        //////
        //////
        var postQueryFilters = new List<Func<RecordEntity, Task<bool?>>>();
        // Trait filters add both SQL prefilters and per-row post-query predicates. The predicates
        // are collected here and run later in ExecuteQuery.
        if (queryData.TraitFilters is { Length: > 0 })
        {
            query = await AddTraitDataFilters(queryData, query, postQueryFilters, storage);
        }

        if (queryData.MetaDataKeys != null)
            foreach (var item in queryData.MetaDataKeys)
                query = query.Where(r => r.MetaDataString.Contains(item));

        if (queryData.SubsectionParentId != null)
            query = query.Where(r => r.SubsectionParentId == queryData.SubsectionParentId);

        if (queryData.UserFilters is { Length: > 0 })
        {
            var conditionals = new List<Expression<Func<RecordEntity, bool>>>();
            foreach (var user in queryData.UserFilters)
                conditionals.Add(r => r.OwnedById == user);

            query = conditionals.Count switch
            {
                > 1 => query.Where(conditionals.Or()),
                1 => query.Where(conditionals[0]),
                _ => query
            };
        }

        // The bounding box is computed from the filtered query before sorting and limits are
        // applied. Only coordinates within longitude (-180,180] and latitude (-90,90] are used.
        if (queryData.QueryMetaData?.BoundingBoxQueryOptions is BoundingBoxQueryOptions.BoundingBoxOnly or BoundingBoxQueryOptions.BoundingBoxAndRecords)
        {
            var bounds = query
                .Select(r => new
                {
                    r.MinX, r.MinY, r.MaxX, r.MaxY
                })
                .Where(r => r.MaxX <= 180 && r.MaxX > -180 && r.MinX <= 180 && r.MinX > -180)
                .Where(r => r.MaxY <= 90 && r.MaxY > -90 && r.MinY <= 90 && r.MinY > -90);

            var values = await bounds.ToListAsync();
            // If no record has usable bounds, Min and Max return null, so the box falls back to
            // the whole world, -180,-90 to 180,90.
            queryData.QueryMetaData.BoundingBox = new GeoBounds(
                values.Min(x => x.MinX) ?? -180,
                values.Min(x => x.MinY) ?? -90,
                values.Max(x => x.MaxX) ?? 180,
                values.Max(x => x.MaxY) ?? 90);

            if (queryData.QueryMetaData.BoundingBoxQueryOptions == BoundingBoxQueryOptions.BoundingBoxOnly)
                return Array.Empty<Record>();
        }

        // With trait filters present, the SQL count ignores the post-query filters. In that case
        // the query goes on to run in full, and the count is replaced further down.
        if (queryData.QueryMetaData?.CountOnly ?? false)
        {
            queryData.QueryMetaData.Count = await query.LongCountAsync();
            if (!(queryData.TraitFilters?.Length > 0) || queryData.QueryMetaData.Count == 0)
                return Array.Empty<Record>();

            storage.Logger.Warn("trait filters are present for count query");
        }

        // Sorting happens in SQL before the post-query filters, so filtered results keep this
        // order.
        switch (queryData.SortOption)
        {
            case null:
                break;
            case SortOption.Name when queryData.Descending:
                query = query.OrderByDescending(k => k.Name);
                break;
            case SortOption.Created when queryData.Descending:
                query = query.OrderByDescending(k => k.LocalCreated);
                break;
            case SortOption.Updated when queryData.Descending:
                query = query.OrderByDescending(k => k.LocalUpdated);
                break;
            case SortOption.RecordDate when queryData.Descending:
                query = query.OrderByDescending(k => k.RecordDate);
                break;
            case SortOption.Name:
                query = query.OrderBy(k => k.Name);
                break;
            case SortOption.Created:
                query = query.OrderBy(k => k.LocalCreated);
                break;
            case SortOption.Updated:
                query = query.OrderBy(k => k.LocalUpdated);
                break;
            case SortOption.RecordDate:
                query = query.OrderBy(k => k.RecordDate);
                break;
        }

        var (matchingRecords, totalCount) = await ExecuteQuery(queryData, storage, query, postQueryFilters, token);
        var lastCount = totalCount;

        //
        // With data joins (post query filters) the actual number of records might be less than
        // was returned (due to the limit parameter), if we want a guarantee that we've actually
        // returned a limited set, we should ensure that we have gone through the entire result set
        // until we either reach the limit OR, all data has been returned.

        var initialLimit = queryData.Limit ?? DataStorage.DefaultQueryLimit;
        var skip = initialLimit;
        // Post-query filters can drop rows after the SQL limit was applied, so a full page that
        // produced fewer matches than the limit means more rows may exist. The loop runs again
        // only while the last page came back full, e.g. limit 1000, 1000 rows read, 400 matched,
        // so it queries again.
        while (lastCount == queryData.Limit && matchingRecords.Count < queryData.Limit)
        {
            storage.Logger.Warn($"Multiple queries required to support filter requirements {matchingRecords.Count} of {totalCount} skip: {skip}");
            // Each pass reads the next page after the rows already read.
            var pagedQuery = query.Skip(skip);

            var (results, count) = await ExecuteQuery(queryData, storage, pagedQuery, postQueryFilters, token);

            matchingRecords.AddRange(results);
            totalCount += count;
            lastCount = count;
            skip += initialLimit;
        }

        storage.Logger.Info($"Found {matchingRecords.Count} matching records (from {totalCount})");

        if (queryData.QueryMetaData != null)
        {
            // When the limit was hit, a Count already set by a count query is kept. Otherwise the
            // number of records returned is used.
            if (matchingRecords.Count >= queryData.Limit)
            {
                queryData.QueryMetaData.LimitHit = true;
                queryData.QueryMetaData.Count ??= matchingRecords.Count;
            }
            else
            {
                queryData.QueryMetaData.LimitHit = false;
                queryData.QueryMetaData.Count = matchingRecords.Count;
            }
        }

        return matchingRecords;
    }

    /// <summary>
    /// Applies the appropriate filters to the provided <paramref name="query"/> and executes it against the provided <paramref name="storage"/>
    /// </summary>
    /// <param name="queryData"></param>
    /// <param name="storage"></param>
    /// <param name="query"></param>
    /// <param name="postQueryFilters"></param>
    /// <param name="token"></param>
    private static async Task<(List<Record> matchingRecords, int totalCount)> ExecuteQuery(RecordQuery queryData, DataStorage storage, ITableQuery<RecordEntity> query, List<Func<RecordEntity, Task<bool?>>> postQueryFilters, CancellationToken? token)
    {
        var results = new List<Record>();
        var cache = storage.Cache;

        storage.Logger.Debug("Beginning record query...");
        var totalCount = 0;
        // Rows are streamed, so cancellation is checked per row, and totalCount counts the rows
        // read before any in-memory filtering.
        await foreach (var result in query.ToAsyncEnumerable())
        {
            // If at any point, the caller decides that
            // continuing the request is no longer viable
            // we'll get kicked out of here.
            token?.ThrowIfCancellationRequested();

            totalCount++;

            // the basic stuff first
            if (!MatchesSearchString(result, queryData, storage))
                continue;

            //
            // There aren't many relationships here, but we do a "post-query filter" of the record in the event
            // we need to crawl its linked records to perform the query against linked values.
            bool? isMatch = true;
            // The first predicate that gives a non-null answer decides. Null means the predicate
            // does not apply to this record. If every predicate returns null, the last null stands
            // and the record is rejected.
            foreach (var predicate in postQueryFilters)
            {
                isMatch = await predicate(result);
                if (isMatch != null)
                    break;
            }

            if (isMatch != true)
                continue;

            // Records are built through the cache, so repeated searches reuse the same Record
            // instances.
            var record = await cache.GetOrCreate<Record>(result, storage);

            //
            // This exception only happens when a user has accidentally deleted a subsection, but not the children.
            // Clean this up if/when we properly clean up such deletions everywhere.
            if (queryData.ExcludeSubsections == true && record.RecordType.IsSubsection)
            {
                storage.Logger.Warn(
                    $"{record.RecordType.Name} is a subsection type but record {record.Id} does not have a subsection parent");
                storage.Logger.Error("Search results contained orphaned subsection");
            }

            results.Add(record);
        }

        return (results, totalCount);
    }

    /// <summary>
    /// Carries a record plus its neighbouring filters for chain evaluation. DeserializedTraitData
    /// is filled the first time it is needed and reused within that one evaluation.
    /// </summary>
    public record PostQueryTraitFilter(RecordEntity Record, TraitFilter Previous, TraitFilter Current, TraitFilter Next, IDataStorage Storage)
    {
        public IReadOnlyDictionary<string, TraitDataEntity>? DeserializedTraitData { get; set; }
    }

    /// <summary>
    /// Applies all of the requested <see cref="RecordQuery.TraitFilters" /> against the provided <paramref name="query"/>
    /// </summary>
    /// <param name="recordQuery">The trait filters to apply to the query</param>
    /// <param name="query">The base query against which to apply the provided trait filters</param>
    /// <param name="postQueryFilters"></param>
    /// <param name="storage"></param>
    private static async Task<ITableQuery<RecordEntity>> AddTraitDataFilters(RecordQuery recordQuery, ITableQuery<RecordEntity> query, ICollection<Func<RecordEntity, Task<bool?>>> postQueryFilters, IDataStorage storage)
    {
        var index = 0;
        var traitFilters = recordQuery.TraitFilters?.ToList();

        if (traitFilters == null)
            return query;

        //
        // Sort such that filters are grouped by the record type they target, with filters that target
        // no record type coming first.
        traitFilters.Sort((f1, f2) => f1.RecordTypeId switch
        {
            null when f2.RecordTypeId == null => 0,
            null => -1,
            _ when f2.RecordTypeId == null => 1,
            _ => string.Compare(f1.RecordTypeId, f2.RecordTypeId, StringComparison.Ordinal)
        });

        var nonViewportFilters = new List<TraitFilter>();
        foreach (var filter in traitFilters)
        {
            // Viewport filters become pure SQL range conditions and never get a post-query
            // predicate.
            if (filter.IsViewportFilter())
            {
                query = AddViewportWhereClause(filter, query);
                continue;
            }
            
            switch (filter.TraitDataType)
            {
                case DataType.GeoSpatial:
                    switch (filter.Comparison)
                    {
                        case Comparison.IsNotNullOrEmpty:
                            // A record counts as having a location when MinX and MinY are set. It
                            // counts as having none only when all four bounds are null.
                            query = query.Where(r => r.MinY != null && r.MinX != null);
                            break;
                        case Comparison.IsNullOrEmpty:
                            query = query.Where(r => r.MinY == null && r.MinX == null && r.MaxX == null && r.MaxY == null);
                            break;
                        default:
                            storage.Logger.Warn("Unexpected geospatial filter");
                            nonViewportFilters.Add(filter);
                            break;
                    }
                    
                    break;
                default:
                    nonViewportFilters.Add(filter);
                    break;
            }
        }

        // There is at most one prefilter per trait and sign. A later filter on the same trait and
        // sign overwrites the earlier one.
        var expressions = new Dictionary<(string TraitId, bool Positive), Expression<Func<RecordEntity, bool>>>();

        //
        // There's some complex conflicts that can be defined in the filters -- in situations where we're absolutely
        // sure that there's no way to have multiple trait values, we take the opportunity to put the long part into
        // the query itself, and remove it from the post query validation.
        var ignoredConflictingTraits = new HashSet<string>();
        var ignoredConflictingRecordTypes = new HashSet<string>();
        TraitFilter? previous = null;
        foreach (var filter in nonViewportFilters)
        {
            // Relational filters test linked records, so their own record type must not be
            // narrowed to a trait substring match.
            if (filter.TraitId != null && filter.RelationalPath != null)
            {
                if (filter.RecordTypeId != null)
                    ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
            }
            else if (filter.TraitId != null)
            {
                // There's three accounted for cases for trait data comparison that we are going to target in the query itself
                // instead of doing it inline.
                //
                // If there are two filters comparing the same trait, one positive, one negative, we can go ahead and claim
                // that we must ensure that one, or the other is matched in the base query.
                //
                // As an example, if you have an expression like
                // "blahTraitData (record type) EQUALS MyRecordType" AND "blahTraitData (record type) IS_NULL"
                //
                // If we have any filters that target either a specific trait, or a record type overall, we can execute a LIKE request against
                // the raw string contents and select only those we know might match.
                var positiveCase = (filter.TraitId, true);
                var negativeCase = (filter.TraitId, false);

                switch (filter.Comparison)
                {
                    case Comparison.Equal:
                    case Comparison.GreaterThan:
                    case Comparison.LessThan:
                    case Comparison.GreaterThanOrEqual:
                    case Comparison.LessThanOrEqual:
                    case Comparison.Contains:
                    case Comparison.IsNotNullOrEmpty:
                    case Comparison.NotEqual:
                    case Comparison.Between:
                        // A positive comparison can only match when the trait id appears in the
                        // record's JSON. This is a loose LIKE prefilter, and the exact test is
                        // done per row.
                        expressions[positiveCase] = r => r.TraitDataJson.Contains(filter.TraitId);
                        // A positive and a negative filter on the same trait would exclude each
                        // other when ORed as prefilters, so that trait is dropped from the SQL
                        // prefilter.
                        if (expressions.ContainsKey(negativeCase))
                        {
                            ignoredConflictingTraits.Add(filter.TraitId);
                            if (filter.RecordTypeId != null)
                                ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
                        }

                        break;
                    case Comparison.IsNullOrEmpty:
                    case Comparison.DoesNotContain when filter.Value == null:
                        expressions[negativeCase] = r => !r.TraitDataJson.Contains(filter.TraitId);
                        if (expressions.ContainsKey(positiveCase))
                        {
                            ignoredConflictingTraits.Add(filter.TraitId);
                            if (filter.RecordTypeId != null)
                                ignoredConflictingRecordTypes.Add(filter.RecordTypeId);
                        }

                        break;
                    case Comparison.DoesNotContain:
                        // A DoesNotContain with a value can match whether or not the trait exists,
                        // so no prefilter is possible.
                        ignoredConflictingTraits.Add(filter.TraitId);
                        break;
                    default:
                        // Any comparison not listed here throws, and that stops the whole search.
                        throw new ArgumentOutOfRangeException();
                }
            }

            // We need to pass both this, the current filter, and the next filter to each evaluation for trait data
            // because it could very well be the case that a user is querying across data sources. The logic behind this
            // would be that we're iterating through all of the record types, and looking for any that match a criteria.
            // The way this works, some filters might only apply to that specific record type, so we need a way to know
            // when to stop applying certain filter comparisons.
            var next = index + 1 >= nonViewportFilters.Count ? null : nonViewportFilters[index + 1];
            postQueryFilters.Add(async r => await MatchesTraitFilter(new PostQueryTraitFilter(r, previous!,
                filter, next!, storage)));
            index++;
            previous = filter;
        }

        // All the surviving prefilters are ORed together, not ANDed, because each one may apply to
        // a different record type.
        var consolidatedExpressions = expressions.Where(e => !ignoredConflictingTraits.Contains(e.Key.TraitId)).Select(e => e.Value).ToList();

        // This only runs when every trait filter names a record type. Requested types that have no
        // trait filter would otherwise be shut out by the OR of trait prefilters.
        if (recordQuery.RecordTypeFilters != null && traitFilters.All(t => t.RecordTypeId != null))
        {
            // Now we need to perform some additional checks on any record types that might have been provided
            // in the query, but are not a part of the filters provided (and therefore should be added to the query)
            var explicitTraitRecordTypeFilters = traitFilters.Select(t => t.RecordTypeId).Where(t => !ignoredConflictingRecordTypes.Contains(t))
                .ToHashSet()!;

            foreach (var path in traitFilters.Where(f => f.RelationalPath?.SourceRecordTypeId != null)
                         .Select(t => t.RelationalPath!.SourceRecordTypeId))
            {
                explicitTraitRecordTypeFilters.Add(path);
            }

            await IncludeStandaloneRecordTypesWithoutTraitFilters(recordQuery, postQueryFilters, storage,
                explicitTraitRecordTypeFilters, ignoredConflictingRecordTypes, consolidatedExpressions);
        }

        switch (consolidatedExpressions.Count)
        {
            case > 1:
                storage.Logger.Debug($"Reducing {expressions.Count} trait filters into a single expression");
                var singleExpression = consolidatedExpressions.Or();
                return query.Where(singleExpression);
            case 1:
                return query.Where(consolidatedExpressions.Single());
            default:
                return query;
        }
    }

    /// <summary>
    /// Adds an SQL match and a post-query pass for every leaf of a requested type that has no trait
    /// filter, so those records are still returned.
    /// </summary>
    private static async Task IncludeStandaloneRecordTypesWithoutTraitFilters(RecordQuery recordQuery, ICollection<Func<RecordEntity, Task<bool?>>> postQueryFilters, ITemplateStorage storage, HashSet<string> explicitTraitRecordTypeFilters, HashSet<string> recordTypesWithConflictingTraitFilters, ICollection<Expression<Func<RecordEntity, bool>>> consolidatedExpressions)
    {
        var otherRecordTypeFilters = recordQuery.RecordTypeFilters.Except(explicitTraitRecordTypeFilters);

        foreach (var recordType in otherRecordTypeFilters)
        {
            if (recordType == null) continue;
            var type = await storage.LookupAsync<RecordType>(recordType);
            if (type == null) continue;

            var isAccounted = false;
            foreach (var recordTypeId in explicitTraitRecordTypeFilters)
            {
                // A requested type that descends from a type already covered by trait filters is
                // handled by those filters.
                if (!await storage.IsDescendent(type, recordTypeId)) continue;
                isAccounted = true;
                break;
            }

            if (isAccounted) continue;

            // We start with the assumption that any record type list coming in is likely
            // a 'base' template type.
            var recordTypes = await storage.GetLeafForms(type);
            foreach (var leaf in recordTypes)
            {
                if (explicitTraitRecordTypeFilters.Contains(leaf.Id) ||
                    explicitTraitRecordTypeFilters.Contains(recordType)) continue;

                consolidatedExpressions.Add(r => r.RecordTypeId == leaf.Id);

                postQueryFilters.Add(async r =>
                {
                    bool? value = null;
                    // The predicate accepts only its own leaf, and only when that leaf is not
                    // under a type with conflicting filters. Otherwise it returns null so the
                    // trait filters decide.
                    if (r.RecordTypeId == leaf.Id && !recordTypesWithConflictingTraitFilters.Contains(r.RecordTypeId))
                    {
                        foreach (var recordTypeId in recordTypesWithConflictingTraitFilters)
                        {
                            if (await storage.IsDescendent(leaf, recordTypeId))
                                return null;
                        }

                        value = true;
                    }

                    return value;
                });

                // The leaf is recorded as covered so that later requested types sharing it do not
                // add it twice.
                explicitTraitRecordTypeFilters.Add(leaf.Id);
            }
        }
    }

    /// <summary>
    /// Returns true or false when this filter settles the outcome of its chain, and null when
    /// evaluation should carry on to the next filter.
    /// </summary>
    private static async Task<bool?> MatchesTraitFilter(PostQueryTraitFilter postQueryFilter)
    {
        var record = postQueryFilter.Record;
        var storage = postQueryFilter.Storage;
        var filter = postQueryFilter.Current;
        var next = postQueryFilter.Next;

        // The JSON is deserialized once per PostQueryTraitFilter instance. Nested calls build new
        // instances and deserialize again.
        var traitData = postQueryFilter.DeserializedTraitData
                        ?? (postQueryFilter.DeserializedTraitData
                            = JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(record.TraitDataJson));

        async Task<bool> SourceRecordTypeHasMatch(RecordEntity r, string recordTypeId)
        {
            var recordType = await storage.LookupAsync<RecordType>(r.RecordTypeId);
            if (recordType == null) return false;

            return await storage.IsDescendent(recordType, recordTypeId);
        }

        bool? isMatch;
        if (filter.TraitId != null)
        {
            if (filter.RelationalPath?.SourceRecordTypeId != null && 
                await SourceRecordTypeHasMatch(record, filter.RelationalPath.SourceRecordTypeId))
                isMatch = await CompareIfRelationalMatch(postQueryFilter);
            else if (filter.RecordTypeId != null &&
                   filter.RecordTypeId != record.RecordTypeId &&
                   !await SourceRecordTypeHasMatch(record, filter.RecordTypeId))
                isMatch = null;
            else
            {
                var match = traitData?.Values.FirstOrDefault(t => t.TraitId == filter.TraitId);
                isMatch = CompareIfMatch(filter, match);
            }
        }
        else if (traitData == null || traitData.Count == 0)
        {
            isMatch = CompareIfMatch(filter, null);
        }
        else
        {
            isMatch = false;
            foreach (var d in traitData.Values)
            {
                if (!CompareIfMatch(filter, d)) continue;
                isMatch = true;
                break;
            }
        }

        //
        // Perform a nesting of the filter comparisons
        if (filter.NestedFilters is not { Count: > 0 })
            return ApplyChainLogic();

        // Nested filters are evaluated only when they can still change the result: after a match
        // under AND, or after a miss under OR.
        if (isMatch == true)
        {
            if (filter.NestedLogic == LogicOperator.Or)
                return ApplyChainLogic();
        }
        else if (isMatch == false && filter.NestedLogic == LogicOperator.And)
            return ApplyChainLogic();

        for (var j = 0; j < filter.NestedFilters.Count; j++)
        {
            var nested = filter.NestedFilters[j];
            var nestedNext = j + 1 >= filter.NestedFilters.Count ? null : filter.NestedFilters[j + 1];
            var nestedPost = new PostQueryTraitFilter(record, filter, nested, nestedNext, storage);
            var recursive = await MatchesTraitFilter(nestedPost);

            // If we get a non-'null' value, we'd found something to return
            if (recursive == null)
                continue;

            isMatch = recursive.Value;
            return ApplyChainLogic();
        }

        //
        // Fall through, we didn't match.
        return isMatch;

        bool? ApplyChainLogic()
        {
            // A miss under AND ends the chain as false. A match ends it as true when the chain has
            // Or logic or the next filter targets another type. Otherwise the result is deferred,
            // except for the last filter.
            if (isMatch == false && filter.ChainLogic == LogicOperator.And)
                return false;

            if (isMatch == true && (filter.ChainLogic == LogicOperator.Or || NextFilterIsTargetingDifferentRecordType(next, filter)))
                return true;

            return next == null ? isMatch : null;
        }
    }

    private static bool NextFilterIsTargetingDifferentRecordType(TraitFilter? next, TraitFilter current)
    {
        // A relational filter followed by a non-relational one is treated as the same group.
        if (current.RelationalPath?.SourceRecordTypeId != null && next?.RelationalPath == null)
            return false;

        var currentRecordTypeId = current.RelationalPath?.SourceRecordTypeId ?? current.RecordTypeId;
        var nextRecordTypeId = next?.RelationalPath?.SourceRecordTypeId ?? next?.RecordTypeId;
        return nextRecordTypeId != currentRecordTypeId;
    }

    private static async Task<bool?> CompareIfRelationalMatch(PostQueryTraitFilter postQueryFilter)
    {
        var record = postQueryFilter.Record;
        var storage = postQueryFilter.Storage;
        var filter = postQueryFilter.Current;
        var traitData = postQueryFilter.DeserializedTraitData;

        var fullPath = RelationalFilterPath.GetTraitIdsFromPathString(filter.RelationalPath!.TraitPath);
        var sourceRelationshipTrait = fullPath!.FirstOrDefault();

        // A cheap substring test on the raw JSON skips the walk when the first link trait is not
        // present at all.
        if (traitData == null || sourceRelationshipTrait == null || !record.TraitDataJson.Contains(sourceRelationshipTrait))
            return false; // short-circuit if we aren't even looking at the right string

        // Each trait id in the path is one hop through Link values. The comparison is made only at
        // the last hop.
        var nestedPathStack = new Queue<string>(fullPath);

        while (nestedPathStack.Count > 0)
        {
            Record? finalTarget = null;
            sourceRelationshipTrait = nestedPathStack.Dequeue();
            
            foreach (var data in traitData.Where(t => t.Value.TraitId == sourceRelationshipTrait))
            {
                if (data.Value.DataType != DataType.Link)
                {
                    storage.Logger.Warn("Relational trait filter was not targeting a link field type");
                    return false; // here we did not have a match because it wasn't a link field type
                }

                foreach (var link in data.Value.GetValues())
                {
                    var linkedRecord = await storage.LookupAsync<Record>(link.ToString());
                    if (linkedRecord == null)
                        continue; // didn't find a target to test the relational path against

                    finalTarget = linkedRecord;
                    if (nestedPathStack.Count == 0 && CompareIfMatch(finalTarget.TraitDataEntities, filter))
                        return true;
                }
            }
            
            if (finalTarget == null)
                return false; // here we did not have a match because the path didn't lead anywhere

            // The next hop continues from the last linked record that resolved, not from every
            // linked record.
            traitData = finalTarget.TraitDataEntities;
        }

        return false; // if we walked the stack and had no result, we should know we did not match
    }

    private static bool CompareIfMatch(IReadOnlyDictionary<string, TraitDataEntity> recordData, TraitFilter filter)
    {
        var traits = recordData.Where(t => t.Value.TraitId == filter.TraitId).ToArray();
        foreach (var trait in traits)
        {
            if (CompareIfMatch(filter, trait.Value))
                return true;
        }

        //
        // In the event that the trait is not found, we need to handle the
        // scenario where the comparison is "IsNullOrEmpty".
        if (traits.Length == 0 && filter.Comparison is Comparison.IsNullOrEmpty or Comparison.DoesNotContain)
            return true;

        return false;
    }

    private static bool CompareIfMatch(TraitFilter filter, TraitDataEntity? recordValue)
    {
        // When the filter names a data type, a value of another type never matches.
        if (recordValue != null && filter.TraitDataType != null && !(filter.TraitDataType == recordValue.DataType))
            return false;

        // A deleted value counts as empty.
        if (recordValue?.Deleted == true)
            return filter.Comparison is Comparison.IsNullOrEmpty;

        var compareValue = filter.GetCompareValue();
        var result = filter.Comparison switch
        {
            Comparison.Equal => recordValue?.GetValues().Any(v => AreEqual(v, compareValue)) == true,
            Comparison.GreaterThan => recordValue?.GetValues().Any(v => GreaterThan(v, compareValue)) == true,
            Comparison.LessThan => recordValue?.GetValues().Any(v => LessThan(v, compareValue)) == true,
            Comparison.GreaterThanOrEqual => recordValue?.GetValues().Any(v => GreaterThanOrEqual(v, compareValue)) ==
                                             true,
            Comparison.LessThanOrEqual => recordValue?.GetValues().Any(v => LessThanOrEqual(v, compareValue)) == true,
            Comparison.Contains => Contains(filter, recordValue),
            Comparison.DoesNotContain => NotContains(filter, recordValue),
            Comparison.IsNotNullOrEmpty => recordValue?.HasValues == true,
            Comparison.IsNullOrEmpty => recordValue?.ValuesArrayJson is null or "[]",
            Comparison.NotEqual => recordValue?.GetValues().Any(v => AreNotEqualTo(v, compareValue)) != false,
            Comparison.Between => throw new InvalidOperationException("query cannot be auto generated with 'between' comparison"),
            _ => throw new ArgumentOutOfRangeException($"Unsupported trait filter comparison {filter.Comparison}")
        };

        return result;
    }

    private static bool AreNotEqualTo(object v, object? compareValue)
    {
        return !AreEqual(v, compareValue);
    }

    private static bool NotContains(ITraitFilter filter, TraitDataEntity? recordValue)
    {
        // A trait with no values does not contain a given value, but a null filter value then
        // counts as contained.
        if (recordValue is not { HasValues: true })
            return filter.Value != null;

        if (recordValue.GetValues().Contains(filter.Value))
            return false;

        if (filter.Value is string searchString)
        {
            if (recordValue.DisplayText?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) == true)
                return false;

            var values = GetStringValues(recordValue);
            foreach (var value in values)
            {
                if (value.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
                    return false;
            }
        }

        return true;
    }

    private static bool Contains(ITraitFilter filter, TraitDataEntity? recordValue)
    {
        // With no values, Contains succeeds only for a null filter value, which matches
        // NotContains above.
        if (recordValue is not { HasValues: true })
            return filter.Value == null;

        var values = recordValue.GetValues();
        if (values.Contains(filter.Value))
            return true;

        if (values.Any(v => AreEqual(v, filter.Value)))
            return true;

        if (filter.Value is string searchString)
        {
            if (recordValue.DisplayText?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) == true)
                return true;

            var stringValues = GetStringValues(recordValue);
            foreach (var value in stringValues)
            {
                if (value.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
                    return true;
            }
        }

        return false;
    }

    private static string[] GetStringValues(ITraitData recordValue)
    {
        var values = recordValue.GetValues();
        return values is string[] { } typedValues
            ? typedValues
            : values.OfType<string>().ToArray();
    }

    private static bool AreEqual(object recordValue, object? filterValue)
    {
        if (Equals(recordValue, filterValue))
            return true;

        if (filterValue == null)
            return false;

        switch (recordValue)
        {
            case int i1:
                return i1 == Convert.ToInt32(filterValue);
            case long l1:
                return l1 == Convert.ToInt64(filterValue);
            case double d1:
                // Doubles are compared using float.Epsilon, the smallest positive float, so in
                // practice this is almost an exact match.
                return Math.Abs(d1 - Convert.ToDouble(filterValue)) < float.Epsilon;
            case bool b1:
                if (filterValue is bool b2)
                    return b1 == b2;
                // A non-bool filter value is treated as an int, where non-zero means true; for
                // example 1 matches true.
                return b1.Equals(Convert.ToInt32(filterValue) != 0);
            case string s1:
                return s1.Equals(filterValue);
            case DateTimeOffset o1:
                return o1.Equals(filterValue);
        }

        try
        {
            // Types not listed fall back to a numeric comparison. A conversion failure counts as
            // not equal.
            return Math.Abs(Convert.ToDouble(recordValue) - Convert.ToDouble(filterValue)) < float.Epsilon;
        }
        catch (Exception)
        {
            // ignored
        }

        return false;
    }

    private static bool GreaterThan(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);

        return recordDouble > filterDouble;
    }

    private static bool LessThan(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);

        return recordDouble < filterDouble;
    }

    private static bool GreaterThanOrEqual(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);

        return recordDouble >= filterDouble;
    }

    private static bool LessThanOrEqual(object recordValue, object filterValue)
    {
        var recordDouble = Convert.ToDouble(recordValue);
        var filterDouble = Convert.ToDouble(filterValue);

        return recordDouble <= filterDouble;
    }

    private static ITableQuery<RecordEntity> AddViewportWhereClause(TraitFilter filter, ITableQuery<RecordEntity> query)
    {
        if (filter.MetaData?.ContainsKey("GeoSpatialQuery") != true)
            return query;

        var query_ = filter.MetaData["GeoSpatialQuery"];
        if (query_ == null)
            return query;

        var geoQuery = JsonConvert.DeserializeObject<GeoSpatialQuery>(query_);
        // These are box-overlap tests. A record is kept when its bounds intersect the viewport on
        // each edge that was given.
        if (geoQuery.MaxLongitude.HasValue)
            query = query.Where(r => r.MinX <= geoQuery.MaxLongitude.Value);

        if (geoQuery.MaxLatitude.HasValue)
            query = query.Where(r => r.MinY <= geoQuery.MaxLatitude.Value);

        if (geoQuery.MinLongitude.HasValue)
            query = query.Where(r => r.MaxX >= geoQuery.MinLongitude.Value);

        if (geoQuery.MinLatitude.HasValue)
            query = query.Where(r => r.MaxY >= geoQuery.MinLatitude.Value);

        return query;
    }

    /// <summary>
    /// This is a second, case-insensitive pass on each search word, run after the broader SQL
    /// substring match.
    /// </summary>
    private static bool MatchesSearchString(RecordEntity result, RecordQuery queryData, DataStorage dataStorage)
    {
        // If we have nothing to look for, we assume that any search string value provided matches.
        if (string.IsNullOrWhiteSpace(queryData.SearchString)) 
            return true;
        
        IReadOnlyDictionary<string, TraitDataEntity> json = null;
        foreach (var searchString in queryData.SplitSearchStrings)
        {
            if (!result.Name.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
            {
                // A cached record has display text, so it is matched on what the user sees instead
                // of on raw JSON.
                var cachedRecord = dataStorage.TryGetFromCache<Record>(result.Id);
                if (cachedRecord != null)
                {
                    json = cachedRecord.TraitDataEntities;
                    if (!json.Any(kv =>
                        {
                            var v = kv.Value;
                            if (v.DataType is DataType.Date or DataType.Time
                                or DataType.GeoSpatial)
                                return false;

                            if (v.DisplayText != null ||
                                v.DataType is DataType.Blob or DataType.Link)
                                return v.DisplayText?.Contains(searchString,
                                    StringComparison.CurrentCultureIgnoreCase) == true;

                            //
                            // The goal here is for the case that we might have a full cached instance of the record (with display text on all data), and are unable to match
                            // including the string values of the data within the search.
                            //
                            // The large assumption being made is that if a full cached instance is available, we don't have to worry about including a non-cached value, e.g.
                            // this is a situation where the trait doesn't appear in the json.
                            if (v.HasValues)
                            {
                                //
                                // We need to get the string value(s) from the trait data -- for select lists
                                // the stored value is not the displayed string, so these are not matched here.
                                IEnumerable<string> values;
                                if (cachedRecord.CachedTraitData != null)
                                {
                                    var cached =
                                        cachedRecord.CachedTraitData.FirstOrDefault(k => k.Key.Id == v.Id);
                                    if (cached.Value is StringTraitData cachedStringValue)
                                    {
                                        // A select list stores keys rather than the displayed
                                        // text, so it cannot match the search words here.
                                        if (cachedStringValue.ValueType == StringValueTypes.SelectList)
                                            return false;

                                        var cachedValues = cachedStringValue.Values;
                                        return cachedValues?.Any(s =>
                                            s.Contains(searchString,
                                                StringComparison.CurrentCultureIgnoreCase)) == true;
                                    }
                                }

                                values = v.GetValues().Select(o => o.ToString())!;
                                return values.Any(s => s.Contains(searchString, StringComparison.CurrentCultureIgnoreCase));
                            }
                            
                            return false;
                        }))
                        return false;

                    continue;
                }

                // The raw JSON check is cheap and rules a record out before it is deserialized.
                if (!result.TraitDataJson.Contains(searchString, StringComparison.CurrentCultureIgnoreCase))
                    return false;

                // The dictionary is deserialized once and reused for the remaining words, unless a
                // cached record already filled it.
                json ??= JsonConvert.DeserializeObject<Dictionary<string, TraitDataEntity>>(result.TraitDataJson);

                var values = json?.Select(v => v.Value);
                if (values != null && !values.Any(v =>
                    {
                        if (v.Deleted || v.DataType is DataType.Date or DataType.Time or DataType.GeoSpatial)
                            return false;

                        if (v.DisplayText != null || v.DataType is DataType.Blob or DataType.Link)
                            return v.DisplayText?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) == true;

                        return v.ValuesArrayJson?.Contains(searchString, StringComparison.CurrentCultureIgnoreCase) == true;
                    }))
                    return false;
            }
        }

        return true;
    }
}
