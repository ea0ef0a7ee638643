/*
 * Turns SQLite result rows, held as JSON objects, into cached Record objects and writes records
 * back to their extended table. ConvertToRecord finds a numeric row id, returns any record already
 * cached under the derived id, and otherwise builds either a full entity record or an empty shell.
 * It then attaches converted trait data, picks a display name and re-registers the new instance in
 * the cache. ConvertToRecords streams a whole table through it, RecordExists checks table metadata
 * before running a count-only search, and StoreRecord upserts the record's own fields keyed by its
 * oid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.Datasync.Client.SQLiteStore;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage;

public partial class GenericSqliteDataStorage : ICachedDataStorage
{
    internal async Task<Record> ConvertToRecord(JObject row, RecordType recordType, IReadOnlyCollection<RecordTypeTrait> recordTypeTraits)
    {
        long rowId;

        // The row id comes from RowIdAlias when present. If that value is null, it comes from the
        // first primary-key column whose trait is a Number. If RowIdAlias is absent, an "oid" key
        // matched without case is used. Any other token type throws.
        if (row.TryGetValue(RowIdAlias, out var rowIdJToken))
        {
            if (rowIdJToken.Type == JTokenType.Integer)
            {
                rowId = rowIdJToken.ToObject<long>();
            }
            else if (rowIdJToken.Type == JTokenType.Null)
            {
                // First throws if the record type has no numeric primary-key column.
                var primaryKey = RecordTables[recordType.Id].Columns.First(f => f.Column.PrimaryKey && f.Trait.DataType == DataType.Number);
                rowId = row[primaryKey.Column.Name].Value<long>();
            }
            else
            {
                throw new ArgumentException($"Unexpected row ID type: {rowIdJToken.Type}");
            }
        }
        else if (row.TryGetValue("oid", StringComparison.OrdinalIgnoreCase, out var sqliteRowId))
        {
            rowId = sqliteRowId.ToObject<long>();
        }
        else
        {
            throw new InvalidOperationException($"Failed to row ID for record");
        }

        var id = IdConventions.GetRecordId(recordType, rowId);
        // A cache hit is returned as is, so the row's values are not reapplied to an already
        // tracked record.
        var existingRecord = Cache.TryGetCacheObject<Record>(id);
        if (existingRecord != null)
        {
            return existingRecord;
        }

        Record record;
        string? name = null;

        // A row is treated as a full entity only if it has a subsectionParentId key and a non-null
        // localCreated value.
        if (row.ContainsKey("subsectionParentId") && row.TryGetValue("localCreated", out var localCreatedToken) && localCreatedToken.Type != JTokenType.Null)
        {
            // A style stored as a JSON string is parsed into an object so that ToObject can bind
            // it to the entity.
            if (row.TryGetValue("style", out var style) && style.Type == JTokenType.String)
            {
                var styleMetaData = JsonConvert.DeserializeObject<StyleMetaData>(style.ToString());
                row["style"] = JObject.FromObject(styleMetaData);
            }

            var entity = row.ToObject<RecordEntity>();
            // The suffixed "name:1" and "id:1" keys override the bound Name and Id. A null id
            // keeps the existing Id.
            if (row.TryGetValue("name:1", out var nameToken))
            {
                entity = entity with { Name = nameToken.Value<string>() } ;
            }

            if (row.TryGetValue("id:1", out var idToken))
            {
                entity = entity with { Id = idToken.Value<string>() ?? entity.Id };
            }

            record = new Record(entity, recordType, this);
            name = entity.Name;
        }
        else
        {
            // A shell record has no traits, and the derived id fills both id positions.
            record = new Record(id, recordType, new Dictionary<RecordTypeTrait, TraitDataBase>(), null, id);
            record.Storage = this;
        }

        // The record is tracked before its traits are converted. The with-expression below makes a
        // new instance, so the old one is removed and the new one tracked.
        Cache.TrackDomainObject(record, this);
        var cachedTraitData = await ConvertRowToTraitDataDictionary(row, recordType, recordTypeTraits, id);

        //	Override the default id convention if we have a label
        if (string.IsNullOrEmpty(name))
        {
            var labelTraits = cachedTraitData.Where(t => t.Key.IsLabel).ToList();
            if (labelTraits.Count > 0 && string.IsNullOrEmpty(name))
            {
                name = string.Join(" ", labelTraits.SelectMany(l => l.Value.AsStringValues()));
            }

            if (string.IsNullOrEmpty(name))
            {
                foreach (var cachedTrait in cachedTraitData)
                {
                    if (cachedTrait.Key.Trait.Name == "name")
                    {
                        if (cachedTrait.Value is StringTraitData stringTraitData && !string.IsNullOrEmpty(stringTraitData.Value))
                        {
                            name = stringTraitData.Value;
                            break;
                        }
                    }
                }
            }

            if (string.IsNullOrEmpty(name))
            {
                name = $"{recordType.Name} {rowId}";
            }
        }

        Cache.TryRemove(record.ToKey(), record, false);
        record = record with { Name = name, CachedTraitData = cachedTraitData };

        Cache.TrackDomainObject(record, this);
        EnsureRecordTraitDataCached(record);
        return record;
    }

    private async IAsyncEnumerable<Record> ConvertToRecords(RecordType recordType)
    {
        var tableName = GetRecordTableName(recordType.Id);
        // oid is selected under an alias next to every column, so each row carries an integer row
        // id.
        var rows = await ExecuteQuery($"select oid as 'galsanex_id',* from [{tableName}]", null, MasterTable);

        //	Get all the traits for the record type itself and process the rows.
        var recordTypeTraits = await GetRecordTypeTraits(recordType);
        // Traits are loaded once per type, and rows are then converted one at a time.
        foreach (var row in rows)
        {
            yield return await ConvertToRecord(row, recordType, recordTypeTraits);
        }
    }

    public async Task<bool> RecordExists(RecordType recordType, bool recordsOnly)
    {
        // Returns true without querying if another table names this type as its group or
        // subsection parent, or, when recordsOnly is false, if the type's own table has columns.
        if (RecordTables.Values.Any(t => t.RecordType.GroupParentId == recordType.Id || t.RecordType.SubsectionParentId == recordType.Id || (!recordsOnly && t.RecordType == recordType && t.Columns.Count > 0)))
        {
            return true;
        }

        if (SqlTables?.ContainsKey(recordType.Id) != true || !RecordTables.ContainsKey(recordType.Id))
        {
            return false;
        }

        var recordQuery = new RecordQuery();
        recordQuery.QueryMetaData = new QueryMetaData() { CountOnly = true };
        recordQuery.RecordTypeFilters = new[] { recordType.Id };

        // SearchRecords is expected to put the count into the query's metadata; a null or zero
        // count means false.
        await SearchRecords(recordQuery);
        return recordQuery.QueryMetaData?.Count > 0;
    }

    public async Task StoreRecord(Record record)
    {
        // Throws if the tables or connections have not been set up.
        if (SqlTables == null || Connections == null)
        {
            throw new InvalidOperationException();
        }

        await EnsureExtendedRecordMetaDataTableCreated(record);

        var finalTableName = IdConventions.GetExtendedRecordTableName(record.RecordType);
        // Trait data is blanked, and traitData and version are removed, so that only the record's
        // own fields become columns.
        var recordEntity = ((RecordEntity)record.ToEntity()) with { TraitDataJson = string.Empty };
        var json = JObject.FromObject(recordEntity);
        json.Remove("traitData");
        json.Remove("version");

        try
        {
            var (columnNames, values, objects) = GetColumnValuesSql(json);
            // INSERT OR REPLACE keyed by the record's oid replaces any earlier row for the same
            // record.
            var sql = $"INSERT OR REPLACE INTO [{finalTableName}] ([oid],[{columnNames}]) VALUES ({IdConventions.GetRowIdFromRecord(record)},{values})";
            await Connections.ExecuteAsync(sql, objects.ToArray());
        }
        catch (SQLiteException ex)
        {
            Logger.Warn(ex.SqliteMessage, ex);
            throw;
        }
    }
}
