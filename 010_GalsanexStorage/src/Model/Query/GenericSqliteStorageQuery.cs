/*
 * Translates template and record queries into parameterized SQLite SQL and runs them through the
 * storage's ExecuteQuery. SearchTemplateData filters the JSON documents in galsanex_entity with
 * json_extract. SearchRecords walks each known record table, or its extended view, and lets
 * AppendFilters add the context-record, search-string, trait and subsection clauses. The builders
 * share one StringBuilder and one parameter dictionary per table. They pass the isWhereStarted and
 * filter-group flags through AddFilterGroupWhereClause, so each clause knows whether to write
 * WHERE (, open a new AND/OR group, or add only a connector. A builder that returns false drops
 * that table from the search instead of failing the whole search.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model.Logic;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage.Model.Query {
    internal static class GenericSqliteStorageQuery {
        /// <summary>
        /// Returns an empty collection, never null, when no connection or entity table is present.
        /// Template rows are those with type 5 in galsanex_entity.
        /// </summary>
        public static async Task<IReadOnlyCollection<TemplateData>> SearchTemplateData(this GenericSqliteDataStorage storage, TemplateDataQuery query,
            CancellationToken? token) {
            // Checked before HasEntityTable, so a missing connection is logged as a warning, while
            // a missing entity table quietly yields no results.
            if (storage.Connections == null) {
                storage.Logger.Warn("Storage is not available to retrieve template data");
                return Array.Empty<TemplateData>();
            }

            if (!storage.HasEntityTable) {
                return Array.Empty<TemplateData>();
            }

            var parameters = new Dictionary<string, object>();

            var sql = new StringBuilder("SELECT * FROM galsanex_entity ");

            // The parenthesis opened here stays open so that every later filter is ANDed inside
            // it; the final check below closes it.
            sql.AppendLine(" WHERE (type = 5");

            // judge starts true, so the helper treats WHERE as already written and only adds
            // connectors; weStarted records whether the first AND group has been opened.
            var judge = true;
            bool weStarted = false;


            // The index filter opens its own AND group and closes it at once; for example Index =
            // 3 yields WHERE (type = 5, then AND ( json_extract(entity, '$.index') = @index), with
            // @index bound to 3.
            if (query.Index.HasValue) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, weStarted);
                sql.Append(" json_extract(entity, '$.index') = @index");
                parameters["@index"] = query.Index.Value;
                if (weStarted) {
                    sql.AppendLine(")");
                }
            }

            if (query.Limit.HasValue) {
                throw new NotImplementedException();
            }

            if (query.MetaDataContains != null) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, true);
                sql.Append(" entity like @meta");
                // The % wrapping lets LIKE match the text anywhere in the raw entity JSON.
                parameters["@meta"] = "%" + query.MetaDataContains + "%";
            }

            if (query.OrderBy.HasValue) {
                throw new NotImplementedException();
            }

            if (query.RecordTypeId != null) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, true);
                sql.Append(" json_extract(entity, '$.recordTypeId') = @recordType");
                parameters["@recordType"] = query.RecordTypeId;
            }

            if (query.ReservedName != null) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, true);
                sql.Append(" json_extract(entity, '$.reservedName') = @reserved");
                parameters["@reserved"] = query.ReservedName;
            }

            if (query.TraitId != null) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, true);
                sql.Append(" json_extract(entity, '$.traitId') = @trait");
                parameters["@trait"] = query.TraitId;
            }

            if (query.Type.HasValue) {
                (judge, weStarted) = AddFilterGroupWhereClause(sql, judge, true);
                sql.Append(" json_extract(entity, '$.type') = @type");
                // The enum is compared by its integer value against the type property inside the
                // JSON, which is separate from the type = 5 column check.
                parameters["@type"] = (int) query.Type;
            }

            // judge is never set to false in this method, so this always closes the parenthesis
            // opened after type = 5.
            if (judge || weStarted) {
                sql.Append(")");
            }

            var result = await storage.ExecuteQuery(sql.ToString(), parameters, "sqlite_master", default);

            List<TemplateData> results = new List<TemplateData>();

            // The entity column may come back as a JSON string, which is parsed with the metadata
            // serializer settings, or as a structured token, which is converted directly; rows
            // whose entity is missing or converts to null are skipped.
            foreach (var jObject in result) {
                var json = jObject["entity"];
                TemplateDataEntity? entity;
                if (json != null && json.Type == JTokenType.String) {
                    entity = JsonConvert.DeserializeObject<TemplateDataEntity>(json.ToString(),
                        JsonSerializeHelper.MetaDataSerializerSettings);
                }
                else {
                    entity = json?.ToObject<TemplateDataEntity>();
                }
                if (entity != null) {
                    // Each entity is turned into a TemplateData through the storage cache and not
                    // constructed here.
                    results.Add(await storage.Cache.GetOrCreate<TemplateData>(entity,storage));
                }
            }
            
            return results;
        }

        /// <summary>
        /// Searches every record table that passes the type filters and merges the converted rows
        /// in table order; with CountOnly set, it instead adds each table's row count to
        /// QueryMetaData.Count and returns an empty list.
        /// </summary>
        public static async Task<IReadOnlyList<Record>> SearchRecords(this GenericSqliteDataStorage storage,
            RecordQuery queryData, CancellationToken? token) {
            var records = new List<Record>();

            var recordTables = storage.RecordTables;
            var logger = storage.Logger;

            // Each requested record type id is replaced by its leaf forms, because table keys are
            // matched against leaf types; ids that do not resolve are dropped, and Distinct
            // removes duplicates from overlapping hierarchies.
            var recordTypeFilters = queryData.RecordTypeFilters;
            if (recordTypeFilters != null) {
                List<string> leafRecordTypeIds = new List<string>();
                foreach (var filterId in recordTypeFilters) {
                    var recordType = await storage.LookupAsync<RecordType>(filterId);
                    if (recordType != null) {
                        var rt = await storage.GetLeafForms(recordType);

                        leafRecordTypeIds.AddRange(rt.Select(l => l.Id));
                    }
                }

                // If none of the given filters resolve, no table can match and nothing is returned.
                if (recordTypeFilters.Length > 0 && leafRecordTypeIds.Count == 0) {
                    return records;
                }

                recordTypeFilters = leafRecordTypeIds.Distinct().ToArray();
            }

            // Tables are keyed by record type id; a table is skipped unless AllTables also has it,
            // and when AllTables is null every table is skipped.
            foreach (var table in recordTables) {
                token?.ThrowIfCancellationRequested();
                if (storage.AllTables?.ContainsKey(table.Key) != true) continue;

                // A null or empty filter array means no type restriction, so all tables are
                // searched.
                if (recordTypeFilters is not { Length: > 0 } ||
                    recordTypeFilters.Contains(table.Key)) {
                    logger.Debug($"Searching table: {table.Key}");
                    var sql = new StringBuilder();

                    var tableSearched = table.Key;

                    bool viewCreated = false;
                    // When the extended view for the record type exists, it is queried in place of
                    // the base table, and viewCreated lets the filters that need extended columns
                    // (name search, subsection parent) run.
                    if (storage.AllViews?.Contains(IdConventions.GetExtendedRecordViewTableName(table.Value.RecordType)) ==
                        true) {
                        tableSearched = IdConventions.GetExtendedRecordViewTableName(table.Value.RecordType);
                        viewCreated = true;
                    }

                    // The row-select form returns the oid as galsanex_id alongside the table's
                    // columns.
                    sql.AppendLine(
                        (queryData.QueryMetaData?.CountOnly ?? false)
                            ? $"select count(*) from [{tableSearched}] "
                            : $"select oid as 'galsanex_id',* from [{tableSearched}] "
                    );
                    var parameters = new Dictionary<string, object>();

                    // False means this table cannot match the query, for example because it has no
                    // link to the context record or lacks a filtered trait column, so it is
                    // skipped and not queried unfiltered.
                    var addFitlers =
                        await AppendFilters(storage, queryData, table.Value, sql, parameters, viewCreated);
                    if (addFitlers is false) {
                        logger.Warn($"Failed to query {table.Key}");
                        continue;
                    }

                    if (queryData.Descending) {
                        logger.Error("SORT ORDER NOT IMPLEMENTED");
                    }

                    if (queryData.SortOption != null) {
                        logger.Error("SORT OPTION NOT IMPLEMENTED");
                    }


                    // This LIMIT caps rows per table only; the overall cap across tables is
                    // applied while converting below.
                    if (queryData.Limit != null) {
                        sql.AppendLine($" LIMIT {queryData.Limit}");
                    }

                    var result = await storage.ExecuteQuery(sql.ToString(), parameters, "sqlite_master", token: default);

                    if (queryData.QueryMetaData?.CountOnly ?? false) {
                        // The count form returns one row whose single column is named count(*).
                        var count = result[0]["count(*)"].Value<long>();

                        var qMeta = queryData.QueryMetaData;
                        // Counts accumulate across tables, so any Count already on this
                        // QueryMetaData is added to, not replaced.
                        qMeta.Count = (qMeta.Count ?? 0) + count;
                    }
                    else {
                        // The trait list follows the table info's column order and is passed to
                        // ConvertToRecord with every row.
                        var traits = table.Value.Columns.Select(t => t.RecordTypeTrait).ToList();

                        logger.Debug($"Found {result.Count} {table.Key} results");

                        foreach (var row in result) {
                            var newRecord = await storage.ConvertToRecord(row, table.Value.RecordType, traits);

                            records.Add(newRecord);
                            // The cap applies to the combined list: with Limit = 10, if the first
                            // table yields 6 records, only 4 from the next table are kept before
                            // returning. When Limit is null, the lifted comparison is false and
                            // the loop never stops early.
                            if (records.Count >= queryData.Limit) {
                                logger.Debug("Record search limit hit");
                                return records;
                            }
                        }

                        logger.Debug($"Converted {records.Count} {table.Key} rows to records");
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Adds each filter the query sets to the table's SQL in a fixed order, and returns false
        /// when the table cannot satisfy one of them, which tells the caller to skip the table.
        /// </summary>
        private static async Task<bool> AppendFilters(GenericSqliteDataStorage storage, RecordQuery queryData,
            GenericSqliteDataStorage.TableInfo table, StringBuilder sql, Dictionary<string, object> parameters,
            bool hasExtendedData) {
            var logger = storage.Logger;

            // The flag is passed by value to each builder, so it is set here after a builder
            // writes a clause; this keeps later clauses from writing a second WHERE.
            bool isWhereStarted = false;

            if (queryData.RecordId != null) {
                var ok = await AddContextRecordFilter(storage, queryData, table, sql, logger, isWhereStarted);
                if (ok is false) return false;
                isWhereStarted = true;
            }


            if (!string.IsNullOrEmpty(queryData.SearchString)) {
                AddSearchStringFilters(storage, queryData, table, sql, isWhereStarted, parameters, hasExtendedData);
                isWhereStarted = true;
            }

            if (queryData.TraitFilters?.Length > 0) {
                var traitFilterOk =
                    await AddTraitFilters(storage, queryData.TraitFilters, table, sql, isWhereStarted, parameters);

                if (!traitFilterOk) {
                    return false;
                }
            }

            if (queryData.SubsectionParentId != null) {
                // subsectionParentId is read only through the extended view, so without that view
                // the table is excluded.
                if (hasExtendedData is false) {
                    logger.Warn($"No extended table for '{table.RecordType.Id}' exists so subsection information will not exist");
                    return false;
                }
                // AddWhereClause chooses between WHERE and a connector by scanning the built SQL
                // for the text WHERE, so it does not depend on isWhereStarted.
                sql.AddWhereClause("subsectionParentId = @sp ");
                parameters["@sp"] = queryData.SubsectionParentId;
            }

            if (queryData.EndDate != null || queryData.StartDate != null) {
                throw new NotImplementedException();
            }

            if (queryData.ExcludeSubsections == true) {
                logger.Error("EXCLUDE SUBSECTIONS NOT IMPLEMENTED");
            }

            if (queryData.HasCustomStyle != null) {
                throw new NotImplementedException();
            }

            if (queryData.UserFilters?.Length > 0) {
                throw new NotImplementedException();
            }

            if (queryData.MetaDataKeys != null) {
                throw new NotImplementedException();
            }

            return true;
        }

        /// <summary>
        /// Appends one comparison per trait filter, joined by each filter's ChainLogic inside a
        /// single parenthesized group. It recurses for nested filters and for expanded geospatial
        /// filters; false means the table cannot satisfy the filters.
        /// </summary>
        private static async Task<bool> AddTraitFilters(GenericSqliteDataStorage storage, TraitFilter[] filters,
            GenericSqliteDataStorage.TableInfo table, StringBuilder sql, bool isWhereStarted,
            Dictionary<string, object> parameters) {
            string viewPortJson = default;
            bool isFilterGroupStared = false;
            foreach (var filter in filters) {
                // A filter aimed at another record type still applies when this table's type
                // descends from that type; otherwise the filter is ignored for this table.
                if (filter.RecordTypeId != null && filter.RecordTypeId != table.RecordType.Id) {
                    if (await storage.IsDescendent(table.RecordType, filter.RecordTypeId) is false)
                        continue;
                }

                if (filter.TraitDataType == DataType.GeoSpatial) {
                    storage.Logger.Warn("TODO geospatial query");
                    if (filter.MetaData?.TryGetValue("GeoSpatialQuery", out viewPortJson) == true &&
                        !string.IsNullOrEmpty(viewPortJson)) {
                        var query = GeoSpatialQuery.Deserialize(viewPortJson);
                        storage.Logger.Error("VIEW PORT FILTERING NOT IMPLEMENTED");
                    }

                    // A geospatial filter on a table with no geospatial column excludes the whole
                    // table.
                    if (table.Columns.All(t => t.Trait.DataType != DataType.GeoSpatial)) {
                        storage.Logger.Debug($"table {table.RecordType.Id} does not have geospatial data");
                        return false;
                    }

                    // A geospatial filter with no trait becomes one IsNotNullOrEmpty filter for
                    // each geospatial column. A false result from the recursive call excludes the
                    // table, otherwise the remaining filters are processed.
                    if (filter.TraitId == null) {
                        var traitFilters = table.Columns
                            .Where(t => t.Trait.DataType == DataType.GeoSpatial)
                            .Select(g => filter with
                            {
                                TraitId = g.Trait.Id,
                                Comparison = Comparison.IsNotNullOrEmpty
                            })
                            .ToArray();
                        if (!await AddTraitFilters(storage, traitFilters, table, sql, isWhereStarted, parameters)) {
                            return false;
                        }
                        isWhereStarted = true;
                        continue;
                    }
                }

                if (filter.TraitId == null) {
                    throw new NotImplementedException("TODO handle generic data type filters?");
                }

                (isWhereStarted, isFilterGroupStared) =
                    AddFilterGroupWhereClause(sql, isWhereStarted,
                        isFilterGroupStared,
                        filter.ChainLogic == LogicOperator.Or ? "OR" : "AND");

                object wrappedValue = filter.Value;

                // The name comes from the current dictionary size, for example @tf2 when two
                // parameters exist, so names stay unique across the search-string and trait
                // builders that share the dictionary.
                var paramName = $"@tf{parameters.Count}";

                // String traits bind the value for equality checks, wrap it in % for contains
                // checks, and bind nothing for IsNotNullOrEmpty; any other comparison throws.
                if (filter.TraitDataType == DataType.String) {
                    switch (filter.Comparison) {
                        case Comparison.Equal or Comparison.NotEqual:
                            parameters.Add(paramName, wrappedValue);
                            wrappedValue = paramName;
                            break;
                        case Comparison.Contains or Comparison.DoesNotContain:
                            parameters.Add(paramName, $"%{wrappedValue}%");
                            wrappedValue = paramName;
                            break;
                        case Comparison.IsNullOrEmpty:
                            throw new NotImplementedException();
                        case Comparison.IsNotNullOrEmpty:
                            wrappedValue = string.Empty;
                            break;
                        default: throw new ArgumentOutOfRangeException();
                    }
                }
                else if ((filter.Comparison is Comparison.Contains or Comparison.DoesNotContain)
                         && filter.IsDisplayValue != false) {
                    parameters.Add(paramName, $"%{wrappedValue}%");
                    wrappedValue = paramName;
                }
                else {
                    parameters.Add(paramName, wrappedValue);
                    wrappedValue = paramName;
                }

                var tInfo =
                    table.Columns.FirstOrDefault(c => c.Trait.Id == filter.TraitId);
                // A filter on a trait this table lacks excludes the table.
                if (tInfo == null) {
                    storage.Logger.Warn($"Failed to find column {filter.TraitId} on table {table.RecordType.Id}");
                    return false;
                }

                var isJArrayQuery = false;
                var columnName = $"[{tInfo.Column.Name}]";
                
                // List traits, and columns whose declared type contains _JARRAY, are matched per
                // element: the comparison goes inside EXISTS over json_each, so a row matches when
                // any element does. Null and empty checks still test the column as a whole.
                if (tInfo.Trait.IsListTrait() ||
                    tInfo.Column.Type.Contains("_JARRAY")) {
                    var jokiQuery = filter.Comparison is not (Comparison.IsNotNullOrEmpty or Comparison.IsNullOrEmpty);
                    if (jokiQuery) {
                        isJArrayQuery = true;
                        sql.AppendLine($" EXISTS (SELECT 1 FROM json_each({columnName}) as array_value ");
                        columnName = $"where array_value.value";
                    }
                }
                
                // Null and empty checks take no operand, so any parameter added above is removed
                // to keep it out of the bound set.
                if ((filter.Comparison == Comparison.IsNullOrEmpty)
                    || (filter.Comparison == Comparison.IsNotNullOrEmpty)) {
                    sql.Append($"{columnName} " + filter.Comparison.ToSqlComparison());
                    parameters.Remove(paramName);
                }
                else
                    sql.Append($"{columnName} {filter.Comparison.ToSqlComparison()} {wrappedValue}");

                // Nested filters are appended right after this comparison. The recursive call
                // starts its own group flag, so they form a separate parenthesized group joined by
                // their own ChainLogic; for array columns they land inside the EXISTS subquery.
                if (filter.NestedFilters?.Count > 0) {
                    if (!await AddTraitFilters(storage, filter.NestedFilters.ToArray(), table, sql, isWhereStarted, parameters)) {
                        return false;
                    }
                }

                // Closes the EXISTS opened above, after any nested filters.
                if (isJArrayQuery) {
                    sql.Append(")");
                }
            }

            // Closes the group opened by the first filter that was appended.
            if (isFilterGroupStared) {
                sql.AppendLine(")");
            }

            return true;
        }

        /// <summary>
        /// Matches the search string either by exact record name on the extended view or,
        /// otherwise, against every column of the table with LIKE.
        /// </summary>
        private static void AddSearchStringFilters(GenericSqliteDataStorage storage, RecordQuery queryData,
            GenericSqliteDataStorage.TableInfo table,
            StringBuilder sql, bool isWhereStarted, Dictionary<string, object> parameters, bool hasExtendedData) {
            // An exact name match needs the extended view; when the table also has a column named
            // name, the condition accepts a match in either name or [name:1].
            if (queryData.RecordNameSearch && hasExtendedData) {
                var nameColumn = "name";
                var nameWhereSql = table.Columns.Any(c => c.Column.Name == nameColumn) ?
                    $"({nameColumn} = $name OR [{nameColumn}:1] = $name)"
                    : $"{nameColumn} = $name";
                sql.AddWhereClause($"{nameWhereSql}");
                parameters.Add("$name", queryData.SearchString);
            }
            else {
                var firstIter = false;
                // firstIter is false only for the first column, so the first call opens the group
                // with AND ( or with WHERE ( when nothing precedes it, and later columns are
                // joined with OR; columns a and b give WHERE ([a] LIKE @s0 OR [b] LIKE @s1).
                foreach (var tInfo in table.Columns) {
                    (isWhereStarted, firstIter) =
                        AddFilterGroupWhereClause(sql, isWhereStarted, firstIter, firstIter ? "OR" : "AND");

                    // The count is read before Add in both places, so the name in the SQL and the
                    // dictionary key agree.
                    sql.Append($"[{tInfo.Column.Name}] LIKE @s{parameters.Count}");
                    parameters.Add($"@s{parameters.Count}", $"%{queryData.SearchString}%");
                }

                sql.Append(")");
            }
        }

        /// <summary>
        /// Restricts the table to rows that link to the record named by RecordId, ORing one
        /// condition per link column whose related type the origin record's type descends from;
        /// false excludes the table when the record is missing or no column can link to it.
        /// </summary>
        private static async Task<bool> AddContextRecordFilter(GenericSqliteDataStorage storage,
            RecordQuery queryData,
            GenericSqliteDataStorage.TableInfo table,
            StringBuilder sql, IDebugLogger logger, bool isWhereStarted) {
            var originRecord = await storage.LookupAsync<Record>(queryData.RecordId);
            if (originRecord == null) {
                logger.Warn($"Failed to find target record to search for links");
                return false;
            }

            if (table.Columns.All(t => t.Trait.DataType != DataType.Link)) {
                logger.Debug($"{table.RecordType.Name} does not have any links");
                return false;
            }

            var isFilterGroupStared = false;
            var foundRelationshipColumn = false;
            foreach (var column in table.Columns.Where(t => t.Trait.DataType == DataType.Link)) {
                // The related type set on the record type's trait takes precedence over the one on
                // the trait itself.
                var relatedRecordType = column.RecordTypeTrait.RelatedRecordTypeId ?? column.Trait.RelatedRecordTypeId;
                if (relatedRecordType == null) {
                    logger.Warn($"Unable to determine related record type for {table.RecordType.Id}:{column.Column.Name}");
                    continue;
                }
                
                var isDescendant = await storage.IsDescendent(originRecord.RecordType, relatedRecordType);
                if (isDescendant) {
                    foundRelationshipColumn = true;
                    (isWhereStarted, isFilterGroupStared) =
                        AddFilterGroupWhereClause(sql, isWhereStarted, isFilterGroupStared, isFilterGroupStared ? "OR" : "AND");
                    
                    // Links are compared as the origin record's row id; list links also match when
                    // that id appears as an element of the JSON array.
                    var rowId = IdConventions.GetRowIdFromRecord(originRecord);
                    if (column.Trait.IsListTrait()) {
                        sql.Append(
                            $"[{column.Column.Name}] = {rowId} OR EXISTS( SELECT 1 FROM json_each([{column.Column.Name}]) WHERE value = {rowId}) ");
                    }
                    else {
                        sql.Append($"[{column.Column.Name}] = {rowId}");
                    }
                }
            }

            if (foundRelationshipColumn is false) {
                logger.Debug($"{table.RecordType.Name} does not have any links to {originRecord.RecordType.Name}");
                return false;
            }

            // Closes the OR group opened at the first matching column.
            sql.Append(")");

            return true;
        }


        /// <summary>
        /// Writes the connector needed before the next condition and returns the updated flags. It
        /// writes " WHERE (" when nothing has started, which opens the group; a newline, the logic
        /// and "(" to open a new group after an existing WHERE; or only the logic between
        /// conditions of an open group. The caller must append the closing parenthesis of any group
        /// it opened.
        /// </summary>
        private static (bool isWhereStarted, bool isFilterGroupStarted) AddFilterGroupWhereClause(StringBuilder sql,
            bool isWhereStarted,
            bool isFilterGroupStarted, string? logic = null) {
            // The default matters only when WHERE has already started; the OR default is never
            // written, because that branch writes WHERE instead.
            logic ??= isWhereStarted ? "AND" : "OR";
            if (isWhereStarted is false) {
                isFilterGroupStarted = isWhereStarted = true;
                sql.Append(" WHERE (");
            }
            else if (isFilterGroupStarted is false) {
                sql.Append("\n" + logic + " (");
                isFilterGroupStarted = true;
            }
            else {
                sql.Append(" " + logic + " ");
            }

            return (isWhereStarted, isFilterGroupStarted);
        }

        private static void AddWhereClause(this StringBuilder sql, string whereSql,
            LogicOperator logic = LogicOperator.And) {
            // Looks for the text WHERE anywhere in the SQL built so far; the LogicOperator is
            // written by its enum name, which SQLite accepts because keywords are
            // case-insensitive.
            var isWhereOn = sql.Contains("WHERE");
            sql.AppendLine(isWhereOn ? $" {logic} {whereSql}" : " WHERE " + whereSql);
        }

        /// <summary>
        /// Ordinal, case-sensitive search over the builder's characters without calling ToString;
        /// searching "WHERE" in "x WHERE y" matches at i = 2.
        /// </summary>
        private static bool Contains(this StringBuilder sb, string substring) {
            if (substring.Length == 0) {
                return true;
            } // The empty string is contained everywhere.

            // The bound stops where the remaining text is shorter than the substring, so sb[i + j]
            // never runs past the end.
            for (int i = 0; i <= sb.Length - substring.Length; i++) {
                int j = 0;
                for (; j < substring.Length; j++) {
                    if (sb[i + j] != substring[j]) {
                        break;
                    }
                }

                if (j == substring.Length) {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Bounding box for a viewport filter, carried as JSON in a trait filter's metadata under the
    /// key GeoSpatialQuery; null bounds are left out of the serialized JSON.
    /// </summary>
    public struct GeoSpatialQuery 
    {
        public const string ViewportFilterValue = "Viewport";
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MinLatitude { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MinLongitude { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MaxLatitude { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public double? MaxLongitude { get; set; }

        /// <summary>
        /// Uses default Json.NET settings, matching Deserialize below, so the two round-trip.
        /// </summary>
        public string Serialize() {
            return JsonConvert.SerializeObject(this);
        }

        public static GeoSpatialQuery Deserialize(string serializedQuery) {
            return JsonConvert.DeserializeObject<GeoSpatialQuery>(serializedQuery);
        }
    }
}
