using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Galsanex.Storage.Model;

namespace Galsanex.Storage;

//
// GenericSqliteDataStorage - Generic implementation of the IDataStorage interface for
// SQLite databases.
//
public partial class GenericSqliteDataStorage :
    ICachedDataStorage, IDataStorage, Galsanex.Storage.Template.ITemplateStorage, IBulkOperationManager, IDisposable, IAsyncDisposable
{
    // Keep track of the information for a single trait.
    public record TraitInfo(
        Trait Trait,
        ColumnInfo Column,
        RecordTypeTrait RecordTypeTrait);

    // Information about a single column from the `pragma_table_info` query.
    public record ColumnInfo
    {
        public ColumnInfo(
            [JsonProperty("cid")] int ColumnId,
            string Name,
            string Type,
            bool NotNull,
            [JsonProperty("dflt_value")] string? DefaultValue = null,
            [JsonProperty("pk")] bool PrimaryKey = false)
        {
            this.ColumnId = ColumnId;
            this.Name = Name;
            this.Type = Type;
            this.NotNull = NotNull;
            this.DefaultValue = DefaultValue;
            this.PrimaryKey = PrimaryKey;
        }

        public int ColumnId { get; init; }
        public string Name { get; init; }
        public string Type { get; init; }
        public bool NotNull { get; init; }
        public string? DefaultValue { get; init; }
        public bool PrimaryKey { get; init; }

        public void Deconstruct(out int ColumnId, out string Name, out string Type, out bool NotNull, out string? DefaultValue, out bool PrimaryKey)
        {
            ColumnId = this.ColumnId;
            Name = this.Name;
            Type = this.Type;
            NotNull = this.NotNull;
            DefaultValue = this.DefaultValue;
            PrimaryKey = this.PrimaryKey;
        }
    }

    // Deletes the records in a record type
    async Task deleteRecords(RecordType recordType, GenericSqliteConnection.TransactionArgs t)
    {
        if (SqlTables?.ContainsKey(recordType.Id) ?? false)
        {
            Logger.Info($"Dropping table {recordType.Id}");

            // Drop the view
            await Connections.ExecuteAsync($"DROP VIEW IF EXISTS [{IdConventions.GetExtendedRecordViewTableName(recordType)}]");

            // Drop the table
            var tableName = IdConventions.GetExtendedRecordTableName(recordType);
            await Connections.ExecuteAsync($"DROP TABLE IF EXISTS [{tableName}]");
            // The base table is dropped without IF EXISTS, so a table listed in SqlTables but
            // missing from the database makes this throw and stops the delete.
            await Connections.ExecuteAsync($"DROP TABLE [{recordType.Id}]");

            // Delay until the commit is successful
            t.ContinueWith(success =>
            {
                if (success)
                {
                    SqlTables!.Remove(recordType.Id);
                }
                return Task.CompletedTask;
            });
        }

        // Metadata and the cached record table are removed whether or not a SQL table was known,
        // so a record type with no table is still cleaned up.
        await DeleteEntityMetaData(recordType);

        _recordTables.Remove(recordType.Id);
    }

    // Whether a record table belongs to a group child of the record type.
    static bool isGroupChildTable(KeyValuePair<string, TableInfo> table, RecordType recordType) =>
        table.Value.RecordType.GroupParentId == recordType.Id;

    // Adds the columns of a record type to the cached record tables.
    TableInfo addRecordTableColumns(RecordType recordType, RecordTypeTrait[] columns)
    {
        var recordTables = RecordTables.ToDictionary(k => k.Key, k => k.Value);
        var traits = columns.Select((c, i) => new TraitInfo(c.Trait, ToColumnInfo(c, i), c)).ToList();

        TableInfo tableInfo;
        if (RecordTables.TryGetValue(recordType.Id, out var existing))
        {
            // Existing columns are merged in, so extending a table keeps its earlier traits;
            // record equality makes Distinct drop exact duplicates only.
            traits = traits.Union(existing.Columns).Distinct().ToList();
            tableInfo = existing with { Columns = traits, RecordType = recordType };
        }
        else
        {
            tableInfo = new TableInfo(recordType, traits, recordType.Id);
        }

        recordTables[recordType.Id] = tableInfo;
        // The cache is replaced by a fresh copy rather than edited in place, so readers holding
        // the old dictionary never see a half-built entry.
        _recordTables = recordTables;
        return tableInfo;
    }

    // Creates the table and, once the commit is successful, records its columns.
    async Task createRecordTable(RecordType recordType, string sql, TableInfo tableInfo, GenericSqliteConnection.TransactionArgs t)
    {
        await Connections.ExecuteAsync(sql);

        t.ContinueWith(committed =>
        {
            // A rolled-back create leaves no entry in the cached record tables, since
            // addRecordTableColumns may already have added one.
            if (!committed)
            {
                _recordTables.Remove(recordType.Id);
                return Task.CompletedTask;
            }

            // SqlTables may be null until the first table is created, so it is built here on
            // demand.
            if (SqlTables == null)
            {
                SqlTables = new Dictionary<string, IReadOnlyList<ColumnInfo>>();
            }

            SqlTables[recordType.Id] = tableInfo.Columns.Select(c =>
            {
                // Each trait and record type trait is tracked only once the table exists in the
                // committed database.
                Cache.TrackDomainObject(c.Trait, this);
                Cache.TrackDomainObject(c.RecordTypeTrait, this);
                return c.Column;
            }).ToList();
            return Task.CompletedTask;
        });
    }

    // Whether an object has the given identifier.
    static bool hasId<T>(T item, string id) where T : GalsanexObject => item.Id == id;

    // Whether a table belongs to the record type or to one of its groups or subsections.
    static bool isRelatedTable(TableInfo table, RecordType recordType, bool recordsOnly) =>
        table.RecordType.GroupParentId == recordType.Id
        || table.RecordType.SubsectionParentId == recordType.Id
        || !recordsOnly && table.RecordType == recordType && table.Columns.Count > 0;
}
