/*
 * Stores domain metadata (record types, traits, record-type traits, template data and others) as
 * JSON rows in an entity table keyed by type and id, and stores each record type as a SQL table
 * whose columns come from its traits. Metadata writes serialize an object through ToEntity, upsert
 * the row, then update the cache so later lookups resolve through it. Schema changes are built by
 * CreateColumnSql and BuildCreateTableStatement, which add oid references for single link columns
 * and create a missing related table first. Record lookups split a composite id into record type
 * id and row id, query the table or its extended view, and convert the row back to a Record. The
 * _recordTables map holds each table's columns and its id before insert, which GetRelatedTableId
 * and InsertTrait use to translate ids that were assigned before a record type was renamed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Storage;

public partial class GenericSqliteDataStorage : ICachedDataStorage
{
    /// <summary>
    /// Deserializes entityJson into the entity class for the given type, then passes it to
    /// Cache.GetOrCreate to get the domain object. ProjectUser, TraitData, MetaData and any
    /// unlisted type yield null without parsing, as does JSON that deserializes to null.
    /// </summary>
    private async Task<T?> GetConvertedGalsanexEntity<T>(GalsanexDataType type, string entityJson) where T : GalsanexObject
    {
        GalsanexEntityBase? entity = type switch
        {
            GalsanexDataType.RecordType => JsonConvert.DeserializeObject<RecordTypeEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.Trait => JsonConvert.DeserializeObject<TraitEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.RecordTypeTrait => JsonConvert.DeserializeObject<RecordTypeTraitEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.TemplateData => JsonConvert.DeserializeObject<TemplateDataEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.Record => JsonConvert.DeserializeObject<RecordEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.Link => JsonConvert.DeserializeObject<LinkEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.Setting => JsonConvert.DeserializeObject<SettingEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.Attachment => JsonConvert.DeserializeObject<AttachmentEntity>(entityJson, JsonSerializeHelper.MetaDataSerializerSettings),
            GalsanexDataType.ProjectUser or GalsanexDataType.TraitData or GalsanexDataType.MetaData => null,
            _ => null
        };

        return entity == null ? null : await Cache.GetOrCreate<T>(entity, this);
    }

    /// <summary>
    /// This can be very resource intensive. It is very expensive to delete any type of metadata because not only do we have to delete
    /// from the database, we then have to purge it from our cache.
    /// </summary>
    private async Task DeleteGalsanexEntityMetaData(GalsanexDataType type, string id)
    {
        // Both type and id must match because the entity table's primary key is the pair; a row
        // with the same id under another type is left in place.
        await Connections.EntityTable.DeleteAsync(e => e.Id == id && e.EntityType == type);
        // The cache key is the same (type, id) pair, so the cache entry is dropped only after the
        // database delete has completed.
        Cache.TryRemove((type, id));
    }

    /// <summary>
    /// This will return a subset of the data
    /// </summary>
    private async Task<IEnumerable<T>> FilterTraitData<T>(TraitDataQuery queryData, IEnumerable<Record> records) where T : TraitDataBase
    {
        // The timer does not bound the work; it only feeds the slow-query log at the end.
        Stopwatch timer = Stopwatch.StartNew();
        var traitData = new List<T>();
        foreach (Record record in records)
        {
            // These substring checks run on the raw JSON before any trait data is fetched and
            // deserialized, so non-matching records are skipped cheaply. They match anywhere in
            // the JSON text. The id check is case-sensitive, while the display text check ignores
            // case under the current culture.
            if (queryData.TraitDataId != null && !record.TraitDataJson.Contains(queryData.TraitDataId))
                continue;
            if (queryData.DisplayValueSearchText != null && !record.TraitDataJson.Contains(queryData.DisplayValueSearchText, StringComparison.CurrentCultureIgnoreCase))
                continue;

            // OfType keeps only the trait data values of type T and drops every other kind.
            IEnumerable<T> recordTraitData = (await record.FetchTraitData()).Values.OfType<T>();
            // When IsFirst is TrueOrNull, at most one value is kept from each record.
            if (queryData.IsFirst.GetValueOrDefault() == BooleanColumnQuery.TrueOrNull)
                recordTraitData = recordTraitData.Take(1);
            traitData.AddRange(recordTraitData);
            // The limit is checked only after a whole record's values are added, and it uses
            // greater-than. With Limit 10, if 8 values are collected and the next record adds 5,
            // the result holds 13; if exactly 10 are collected, the loop continues to the next
            // record.
            if (traitData.Count > queryData.Limit)
                break;
        }
        if (timer.ElapsedMilliseconds > 100L)
            Logger.Error($"Look into where this is being used, because it's an inefficient trait data query {timer.ElapsedMilliseconds}");
        return traitData;
    }

    /// <summary>
    /// This will create the SQL text required to create the column on the specific table (record type) object.
    /// </summary>
    private async Task<string> CreateColumnSql(RecordTypeTrait column)
    {
        var sb = new StringBuilder();

        // The plain column definition is written first. Non-link traits and list traits return it
        // unchanged.
        CreateColumnSql(column, false, sb);

        if (column.Trait.DataType != DataType.Link || column.Trait.IsListTrait())
        {
            return sb.ToString();
        }

        // The related id is translated from a pre-insert id to the current table id when the two
        // differ.
        string relatedTableId = GetRelatedTableId(column);

        TableInfo relatedTableInfo = RecordTables[relatedTableId];

        IReadOnlyCollection<RecordType> recordTypes = GetChildRecordTypes(relatedTableInfo.RecordType);

        // A REFERENCES clause is added only when the related record type has no child record
        // types; otherwise the column is left without a constraint and only a debug log is
        // written.
        if (recordTypes.Count == 0)
        {
            // We can only add this constraint if this column in the related table is unique, which it needs to be in order to add
            // a foreign key constraint
            if (SqlTables?.ContainsKey(relatedTableInfo.RecordType.Id) != true)
            {
                Logger.Warn($"Link trait {column.RecordType.Name}:{column.Trait.Name} referenced a record type {relatedTableInfo.RecordType.Name} that had not yet been created as a table");
                // The referenced table is created before the clause is appended, so the reference
                // names a table that exists.
                await InsertTable(relatedTableInfo.RecordType);
            }

            // must reference oid because no clients allow referencing another column
            sb.Append($" REFERENCES [{relatedTableId}](oid)");
        }
        else
        {
            var logString = $"Skipping foreign key constraint enforcement on {column.Trait.Name} to {relatedTableId}";
            Logger.Debug(logString);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Replaces the record type's id with one derived from its name and drops any cache entry under
    /// the new key. A metadata row is written only when some property differs from its default. The
    /// record type is then tracked and registered with an empty column list, keeping preInsertId so
    /// references made with the old id can still be resolved.
    /// </summary>
    private async Task InsertRecordType(RecordType recordType)
    {
        var preInsertId = recordType.Id;
        recordType.SetId(CreateRecordTypeId(recordType));
        Cache.TryRemove(recordType.ToKey());
        if (recordType.IsTask || recordType.IsSubsection || recordType.GroupParentId != null || recordType.Style != StyleMetaData.Empty || recordType.Description != null || recordType.MetaData != null)
        {
            await InsertOrReplaceGalsanexEntityMetaData(recordType);
        }
        Cache.TrackDomainObject(recordType, this);
        _recordTables![recordType.Id] = new TableInfo(recordType, Array.Empty<TraitInfo>(), preInsertId);
    }

    private string CreateRecordTypeId(RecordType recordType)
    {
        // The normalized name is used as-is only if neither a known record table nor an existing
        // SQL table already uses it. Otherwise the salted form (second argument true) is used,
        // falling back to the current id if that returns null. For example, a second record type
        // named like an existing one gets the salted id.
        var computedId = JsonSerializeHelper.NormalizeId(recordType.Name);
        if (computedId != null && !_recordTables!.ContainsKey(computedId) && SqlTables?.ContainsKey(computedId) != true)
        {
            return computedId;
        }

        Logger.Info($"Found duplicate record type id's {computedId} for record type {recordType.Name}. Salted table name required");
        return JsonSerializeHelper.NormalizeId(recordType.Name, true)!  ?? recordType.Id;
    }

    /// <summary>
    /// This will update or create a new meta-data record for the matching provided <see cref="GalsanexObject"/> type. The <seealso cref="GalsanexObject.Id"/> must be
    /// populated.
    /// </summary>
    private async Task InsertOrReplaceGalsanexEntityMetaData(GalsanexObject galsanexObject)
    {
        // The entity table is created on the first metadata write. Its primary key of type and id
        // is what lets InsertOrReplaceAsync overwrite an object's previous JSON. Its column info
        // is then added to SqlTables, which is created here if null.
        if (!HasEntityTable)
        {
            const string sql = $"CREATE TABLE [{EntityTable}] ([type] TEXT, [id] TEXT, [entity] JSON, PRIMARY KEY ([type], [id]));";
            await Connections!.ExecuteAsync(sql);
            IReadOnlyList<ColumnInfo> entityColumnInfo = await TryGetColumnInfo(EntityTable, Connections);
            SqlTables ??= new();
            SqlTables.Add(EntityTable, entityColumnInfo);
        }

        // The entity is stamped with the current user's id, or an empty string when there is none,
        // and ChangeType.Update. It is serialized with the same settings used to read entities
        // back.
        GalsanexEntityBase entity = galsanexObject.ToEntity(CurrentUser?.Id ?? string.Empty, ChangeType.Update);
        var entityJson = JsonConvert.SerializeObject(entity, JsonSerializeHelper.MetaDataSerializerSettings);
        await Connections!.InsertOrReplaceAsync(new GalsanexEntityMetaData
        {
            EntityType = galsanexObject.EntityType,
            Id = galsanexObject.Id,
            EntityJson = entityJson
        });
        // The cache is updated only after the row write returns, so a failed write leaves the
        // cache as it was.
        Cache.TrackDomainObject(galsanexObject, this);
        Cache.Update(entity, this);
    }

    private async Task UpdateRecordType(RecordType recordType)
    {
        // Every Update* method below shares this upsert, so each update rewrites the whole JSON
        // document for the object.
        await InsertOrReplaceGalsanexEntityMetaData(recordType);
    }

    private async Task UpdateRecordTypeTrait(RecordTypeTrait recordTypeTrait)
    {
        await InsertOrReplaceGalsanexEntityMetaData(recordTypeTrait);
    }

    private async Task UpdateTrait(Trait trait)
    {
        await InsertOrReplaceGalsanexEntityMetaData(trait);
    }

    private async Task UpdateTemplateData(TemplateData templateData)
    {
        await InsertOrReplaceGalsanexEntityMetaData(templateData);
    }

    /// <summary>
    /// This will fetch the <see cref="RecordTypeTrait"/> for the record type column.
    /// </summary>
    private RecordTypeTrait? LookupRecordTypeTrait(string id)
    {
        return LookupTraitInfoByRecordTypeTraitId(id)?.RecordTypeTrait;
    }

    private TraitInfo? LookupTraitInfoByRecordTypeTraitId(string recordTypeTraitId)
    {
        // This is a linear scan over every column of every known table. It returns the first
        // column whose record type trait id matches, or null.
        return RecordTables.Values.SelectMany(t => t.Columns).FirstOrDefault(c => c.RecordTypeTrait.Id == recordTypeTraitId);
    }

    /// <summary>
    /// This looks up a record by a composite id and returns that back.
    /// </summary>
    /// <exception cref="FormatException"></exception>
    private async Task<Record?> LookupRecord(string id)
    {
        // Ids have the form recordTypeId_rowId and are split at the last underscore, so record
        // type ids may themselves contain underscores: "my_tasks_42" gives record type "my_tasks"
        // and row 42. A missing underscore or a non-numeric tail throws FormatException.
        if (!id.Contains('_'))
        {
            throw new FormatException("Invalid ID format for record lookup: " + id);
        }

        var recordIdx = id.LastIndexOf('_');
        if (!long.TryParse(id[(recordIdx + 1)..], out long rowId))
        {
            throw new FormatException("Failed to parse row ID from record ID " + id);
        }

        var recordTypeId = id[..recordIdx];
        string tableName = GetRecordTableName(recordTypeId);

        // An id whose table or view is unknown returns null rather than throwing. SqlViews is
        // assumed to be initialized.
        if (SqlTables?.ContainsKey(tableName) != true && !SqlViews!.Contains(tableName))
        {
            return null;
        }

        // https://www.sqlitetutorial.net/sqlite-history/
        // row id doesn't exist for views so we have to pass it on the query since it perfectly lines up with our requirements
        IList<JObject> rows = await ExecuteQuery($"select oid as '{RowIdAlias}',* from [{tableName}] where [oid] = '{rowId}'", tableName: tableName.EndsWith("_view") ? tableName.Replace("_view", "") : MasterTable);
        // Table info is looked up by the record type id, not by the view name that may have been
        // queried.
        TableInfo tableInfo = RecordTables[recordTypeId];

        JObject? jObject = rows.FirstOrDefault();
        if (jObject == null)
        {
            return null;
        }

        return await ConvertToRecord(jObject, tableInfo.RecordType, tableInfo.Columns.Select(c => c.RecordTypeTrait).ToList());
    }

    /// <summary>
    /// This is used for view vs table name usage because the view doesn't have the row ID column
    /// </summary>
    private string GetRecordTableName(string recordTypeId)
    {
        // The extended view is chosen when one exists in SqlViews for a known record type;
        // otherwise the record type id itself is the table name.
        if (RecordTables.ContainsKey(recordTypeId))
        {
            string extendedName = RecordTables[recordTypeId].RecordType.GetExtendedRecordViewTableName();
            if (SqlViews!.Contains(extendedName))
            {
                return extendedName;
            }
        }

        return recordTypeId;
    }

    /// <summary>
    /// This fetches the RecordTypeTraitInfo based on the table record type.
    /// </summary>
    /// <exception cref="InvalidOperationException"></exception>
    private async Task<IReadOnlyList<TraitInfo>> FetchRecordTypeTraitInfo(GenericSqliteConnection connection, IReadOnlyList<TraitInfo>? tableColumns, RecordType table)
    {
        // Without an entity table the given columns are returned unchanged, and a null list throws
        // InvalidOperationException.
        if (!HasEntityTable)
        {
            return tableColumns ?? throw new InvalidOperationException("Failed to find record type table columns");
        }

        // Keyed by trait id; a duplicate trait id in tableColumns makes ToDictionary throw.
        Dictionary<string, TraitInfo> traitInfo = tableColumns?.ToDictionary(k => k.Trait.Id) ?? new();

        // Every RecordTypeTrait entity is loaded and filtered in memory by RecordTypeId, so the
        // cost grows with the metadata of all tables, not just this one.
        List<GalsanexEntityMetaData> entities = await connection.EntityTable.Where(m => m.EntityType == GalsanexDataType.RecordTypeTrait).ToListAsync();
        int i = 0;
        foreach (GalsanexEntityMetaData entityMetaData in entities)
        {
            if (entityMetaData.EntityJson == null)
            {
                continue;
            }

            var entity = JsonConvert.DeserializeObject<RecordTypeTraitEntity>(entityMetaData.EntityJson, JsonSerializeHelper.MetaDataSerializerSettings);
            if (entity == null || entity.RecordTypeId != table.Id)
            {
                continue;
            }

            RecordTypeTrait recordTypeTrait = await Cache.GetOrCreate<RecordTypeTrait>(entity, this);
            ColumnInfo column;
            
            // An existing column keeps its ColumnInfo. A trait known only from metadata gets a new
            // column whose ordinal is its SortOrder, or else the running count of this table's
            // matching entities.
            if (traitInfo.TryGetValue(entity.TraitId, out var info))
            {
                column = info.Column;
            }
            else
            {
                column = new ColumnInfo(recordTypeTrait.SortOrder ?? i, 
                    IdConventions.ToColumnName(recordTypeTrait.Trait), 
                    recordTypeTrait.Trait.DataType.ToSqliteDataType(recordTypeTrait.Trait.ValueType),
                    recordTypeTrait.Required);
            }
            
            // The entry is replaced so the cached record type trait wins. Traits present only in
            // metadata are added to the result as well.
            traitInfo[entity.TraitId] = new TraitInfo(recordTypeTrait.Trait, column, recordTypeTrait);
            i++;
        }

        return traitInfo.Values.ToList();
    }

    private async Task InsertTrait(Trait trait)
    {
        // Candidate ids are tried in turn. The first existing trait that TraitCanBeReused accepts
        // is adopted, and a free id ends the loop. Further candidates insert "_2", "_3" and so on
        // before the type suffix: with a suffix "_TEXT", "a_TEXT" becomes "a_2_TEXT", then
        // "a_3_TEXT".
        var computedId = IdConventions.GetTraitId(trait);
        Trait? first = await LookupAsync<Trait>(computedId);
        var i = 1;
        string? nextId = null;
        while (first != null)
        {
            if (TraitCanBeReused(trait, first))
            {
                Logger.Debug("Re-using existing trait " + (nextId ?? computedId));
                trait.SetId(nextId ?? computedId);
                // On reuse, the existing trait's entity state is copied into this object, and no
                // metadata row is written.
                trait.Update(first.ToEntity(null, null), this);
                Cache.TrackDomainObject(trait, this);
                return;
            }

            i++;
            string type = "_" + trait.DataType.ToSqliteDataType(trait.ValueType);
            nextId = computedId.Replace(type, $"_{i}" + type);

            Logger.Warn($"Trait id {computedId} already exists");
            first = await LookupAsync<Trait>(nextId);
        }

        trait.SetId(nextId ?? computedId);
        // A metadata row is written only when the trait carries something its id alone does not
        // express: metadata, a value type, a description, a related record type, or an id that
        // does not start with its name.
        if (trait.MetaData != null || trait.ValueType.HasValue || trait.Description != null || trait.RelatedRecordTypeId != null || !trait.Id.StartsWith(trait.Name))
        {
            // A related record type id that is still a pre-insert id is rewritten to the table's
            // current id. First throws if no table has that pre-insert id.
            if (trait.RelatedRecordTypeId != null && !RecordTables!.ContainsKey(trait.RelatedRecordTypeId))
            {
                TableInfo recordTypeTable = RecordTables!.Values.First(t => t.IdBeforeInsert == trait.RelatedRecordTypeId);
                Trait newTrait = trait with { RelatedRecordTypeId = recordTypeTable.RecordType.Id };
                trait.OnUpdate(newTrait.ToEntity(null, null), this);
            }

            await InsertOrReplaceGalsanexEntityMetaData(trait);
        }
        Cache.TrackDomainObject(trait, this);
    }

    private async Task InsertRecordTypeTrait(RecordTypeTrait recordTypeTrait)
    {
        if (Connections == null)
        {
            throw new InvalidOperationException("Storage not initialized");
        }
        // Table creation or alteration and the column metadata write run inside
        // StartOrContinueTransaction, in that order.
        await Connections.StartOrContinueTransaction(async _ =>
        {
            if (SqlTables?.ContainsKey(recordTypeTrait.RecordType.Id) != true)
            {
                await InsertTable(recordTypeTrait.RecordType, recordTypeTrait);
            }
            else // The record table already exists, and we need to alter it to insert this new record type trait
            {
                await AlterTableToInsertRecordTypeTrait(recordTypeTrait);
            }

            await InsertColumnMetaData(recordTypeTrait);
        });
    }

    /// <summary>
    /// Appends the column to an existing table. If the table already has a column with the same
    /// name, the type string in the SQL is swapped for one built with the record type trait id, and
    /// the column name is appended as an SQL comment. The in-memory table info then gains the new
    /// column with an ordinal equal to the previous column count.
    /// </summary>
    protected virtual async Task AlterTableToInsertRecordTypeTrait(RecordTypeTrait recordTypeTrait)
    {
        var tableId = recordTypeTrait.RecordType.Id;
        var alterSql = $"ALTER TABLE [{tableId}] ADD COLUMN " + await CreateColumnSql(recordTypeTrait);
        var columnName = IdConventions.ToColumnName(recordTypeTrait.Trait);
        if (RecordTables.TryGetValue(recordTypeTrait.RecordTypeId, out var existingTable) && existingTable.Columns.Any(t => t.Column.Name == columnName))
        {
            string columnType = CreateColumnTypeString(recordTypeTrait, null);
            alterSql = alterSql.Replace(columnType, CreateColumnTypeString(recordTypeTrait, recordTypeTrait.Id)) + " /*" + columnName + "*/";
        }

        Logger.Debug("INSERT COLUMN");
        await Connections!.ExecuteAsync(alterSql);

        TableInfo tableInfo = _recordTables![recordTypeTrait.RecordTypeId];
        List<TraitInfo> columns = tableInfo.Columns.ToList();
        ColumnInfo column = ToColumnInfo(recordTypeTrait, columns.Count);
        columns.Add(new TraitInfo(recordTypeTrait.Trait, column, recordTypeTrait));
        // TableInfo is replaced with a copy rather than mutated, so code holding the old instance
        // keeps the old column list.
        _recordTables[recordTypeTrait.RecordTypeId] = tableInfo with { Columns = columns };
    }

    private async Task InsertColumnMetaData(RecordTypeTrait recordTypeTrait)
    {
        // As with record types and traits, a metadata row is written only when some property
        // differs from its default.
        if (recordTypeTrait.Required || recordTypeTrait.Hidden || recordTypeTrait.MetaData != null || recordTypeTrait.IsLabel || recordTypeTrait.SortOrder != null || recordTypeTrait.RelatedRecordTypeId != null)
        {
            await InsertOrReplaceGalsanexEntityMetaData(recordTypeTrait);
        }
    }

    private async Task DeleteColumn(RecordTypeTrait recordTypeTrait)
    {
        if (Connections == null)
        {
            throw new InvalidOperationException("Storage not initialized");
        }

        // A missing table only logs a warning. The entity metadata and _recordTables are not
        // touched by this method.
        if (SqlTables?.ContainsKey(recordTypeTrait.RecordTypeId) != true)
        {
            Logger.Warn($"Failed to find table {recordTypeTrait.RecordTypeId} to drop column {recordTypeTrait.Id}");
            return;
        }

        var dropColumnSql = $"ALTER TABLE [{recordTypeTrait.RecordType.Id}] DROP COLUMN [{IdConventions.ToColumnName(recordTypeTrait.Trait)}]";
        Logger.Debug("DROP COLUMN");
        await Connections.ExecuteAsync(dropColumnSql);
    }

    private async Task<string> BuildCreateTableStatement(RecordType recordType, params RecordTypeTrait[] columns)
    {
        var sb = new StringBuilder();
        // Each table gets an autoincrementing oid primary key. Link columns elsewhere reference
        // this column, and UpsertRecord writes it explicitly.
        sb.Append($"CREATE TABLE IF NOT EXISTS [{recordType.Id}] ([oid] INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL ");

        // Foreign keys are gathered separately and appended after every column definition, because
        // SQLite requires table constraints to follow the column list.
        var foreignKeys = new StringBuilder();
        foreach (RecordTypeTrait column in columns)
        {
            CreateColumnSql(column, true, sb);

            if (column.Trait.DataType != DataType.Link || column.Trait.IsListTrait())
            {
                continue;
            }

            string relatedTableId = GetRelatedTableId(column);

            // When the related table does not exist yet: if it has child forms, the constraint is
            // skipped; otherwise that table is created first, with its own traits, and this can
            // recurse through further link columns.
            if (SqlTables?.ContainsKey(relatedTableId) != true)
            {
                var children = await GetChildForms(relatedTableId);
                if (children.Count > 0)
                {
                    Logger.Warn($"Foreign key to {relatedTableId} cannot be enforced at the DB level because it's a group record type");
                    continue;
                }
                else
                {
                    Logger.Warn($"{relatedTableId} does not yet exist as a table but {recordType.Id} is referencing it");
                }

                TableInfo relatedTableInfo = RecordTables[relatedTableId];
                await InsertTable(relatedTableInfo.RecordType, relatedTableInfo.Traits.Keys.ToArray());
            }

            foreignKeys.Append($", FOREIGN KEY ({IdConventions.ToColumnName(column.Trait)}) REFERENCES [{relatedTableId}](oid)");
        }

        sb.Append(foreignKeys.ToString());
        sb.Append(')');

        return sb.ToString();
    }

    private string GetRelatedTableId(RecordTypeTrait column)
    {
        // The column's own related record type takes precedence over the trait's, and a pre-insert
        // id is mapped to the table's current id.
        var relatedTableId = column.RelatedRecordTypeId ?? column.Trait.RelatedRecordTypeId;
        TableInfo? info = RecordTables!.Values.FirstOrDefault(t => t.IdBeforeInsert == relatedTableId);
        if (info != null)
        {
            relatedTableId = info.RecordType.Id;
        }

        return relatedTableId!;
    }

    private async Task DeleteTraitEntity(Trait trait)
    {
        if (Connections == null)
            throw new InvalidOperationException();
        // Deletes the trait's own row and also every entity row whose JSON contains the trait id
        // anywhere as a substring. The trait is then removed from the cache and disposed.
        await Connections.EntityTable.Where(t => t.Id == trait.Id || t.EntityJson!.Contains(trait.Id) == true).DeleteAsync();
        Cache.TryRemove(trait.ToKey());
        trait.Dispose();
    }

    private async Task DeleteEntityMetaData(GalsanexObject recordType)
    {
        // Uses a parameterized delete on the same key pair as DeleteGalsanexEntityMetaData, but
        // leaves the cache untouched.
        await Connections!.ExecuteAsync("DELETE FROM [galsanex_entity] where [id] = ? and [type] = ?", recordType.Id, recordType.EntityType);
    }

    private ColumnInfo ToColumnInfo(RecordTypeTrait recordTypeTrait, int i)
    {
        return new ColumnInfo(i, IdConventions.ToColumnName(recordTypeTrait.Trait), recordTypeTrait.Trait.DataType.ToSqliteDataType(recordTypeTrait.Trait.ValueType), recordTypeTrait.Required);
    }

    private async Task UpsertRecord(Record record)
    {
        (string sqlColumnNames, string sqlValues, IEnumerable<object> columnValues, _) = GetColumnValuesSql(record);

        // The oid comes from the record's id. INSERT OR REPLACE replaces the whole row, so a
        // column not listed here takes its default rather than keeping its old value.
        var insertSql = $"INSERT OR REPLACE INTO [{record.RecordType.Id}] ([oid],[{sqlColumnNames}]) VALUES ({IdConventions.GetRowIdFromRecord(record)},{sqlValues})";
        Logger.Debug($"UPDATE RECORD {record.Id}");
        await Connections!.ExecuteAsync(insertSql, columnValues.ToArray());
        // Extended record data is written after the main row, and the in-memory trait data is
        // updated last, only once both writes have returned.
        await InsertExtendedRecordData(record);
        UpdateTraitDataAfterSave(record);
    }
}
