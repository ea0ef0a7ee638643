using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage;

/// <summary>
/// Members of <see cref="GenericSqliteDataStorage"/> that its interfaces and callers use and no other piece
/// declares. A plain SQLite file is read as a project: each table is a record type, each column a trait
/// (with its record type trait), each row a record; what a table cannot say (record type and trait
/// details, template data, settings) is kept as JSON in the galsanex_entity table.
/// </summary>
public partial class GenericSqliteDataStorage
{
    /// <summary>
    /// Tables whose names start with this prefix are never treated as record tables, because
    /// IsRecordTable excludes "galsanex_".
    /// </summary>
    internal const string EntityTable = "galsanex_entity";
    internal const string MasterTable = "sqlite_master";
    internal const string SequenceTable = "sqlite_sequence";
    internal const string RowIdAlias = "galsanex_id";
    /// <summary>
    /// Key of the Setting that holds the TemplateInfo. OpenConnection reads it, LoadTemplate and
    /// SaveProjectTemplateInfo write it, and ExportTemplate reads it again.
    /// </summary>
    private const string ProjectTemplateInfoKey = "template_info";

    private static JObject? _extendedRecordTableDefinition;
    /// <summary>
    /// Keyed by record type id. It is null before the tables are loaded and again after Close.
    /// </summary>
    private Dictionary<string, TableInfo>? _recordTables;

    /// <summary>
    /// Only the logger, the converter and the cache are set here. Connections stays null until Open
    /// or Create runs.
    /// </summary>
    public GenericSqliteDataStorage(IDebugLogger logger, IGeospatialDataConverter? geospatialConverter) : this(string.Empty)
    {
        Logger = logger;
        GeospatialConverter = geospatialConverter;
        // The cache shares the logger and lives as long as this object. Close does not clear it.
        Cache = new DataStorageCache(logger);
    }

    public IDebugLogger Logger { get; }

    public IGeospatialDataConverter? GeospatialConverter { get; }

    internal DataStorageCache Cache { get; }

    DataStorageCache ICachedDataStorage.Cache => Cache;

    /// <summary>
    /// Needs an open connection. When the storage is closed, Connections is null and reading this
    /// throws.
    /// </summary>
    IGenericSqlite ICachedDataStorage.Store => Connections!.Store;

    /// <summary>
    /// Queries that name no table run against sqlite_master.
    /// </summary>
    string ICachedDataStorage.DefaultTableName => MasterTable;

    internal GenericSqliteConnection? Connections { get; private set; }

    /// <summary>
    /// The tables of the file with their columns (record tables, extended tables, the entity table, ...).
    /// </summary>
    internal Dictionary<string, IReadOnlyList<ColumnInfo>>? SqlTables { get; set; }

    internal HashSet<string>? SqlViews { get; set; }

    internal IReadOnlyDictionary<string, IReadOnlyList<ColumnInfo>>? AllTables => SqlTables;

    internal IReadOnlyCollection<string>? AllViews => SqlViews;

    /// <summary>
    /// The record types (one per record table) with their columns.
    /// </summary>
    internal IReadOnlyDictionary<string, TableInfo> RecordTables => _recordTables ?? new Dictionary<string, TableInfo>();

    /// <summary>
    /// Stays false until LoadTables has filled SqlTables, and again after Close.
    /// </summary>
    internal bool HasEntityTable => SqlTables?.ContainsKey(EntityTable) == true;

    public LocalStorageInfo? StorageInfo { get; private set; }

    public IProjectUser? CurrentUser { get; private set; }

    public ProjectTemplateInfo? ProjectTemplateInfo { get; private set; }

    public bool IsInitialized { get; private set; }

    /// <summary>
    /// This storage never syncs, so the value is always true.
    /// </summary>
    public bool IsOfflineOnly => true;

    public string? ActiveDatabaseName => StorageInfo?.Name;

    public string? ActiveDatabasePath => Connections?.FilePath;

    public virtual int? ProjectSrid => StorageInfo?.Srid;

    public DateTime LastLocalChange { get; private set; }

    /// <summary>
    /// Gives false when no connection is open.
    /// </summary>
    public bool IsBulkOperationStarted => Connections?.IsBulkOperationStarted == true;

    public event EventHandler? Initialized;
    public event EventHandler? Closed;
    public event EventHandler<DataObjectChangedEventArgs>? DataInserted;
    public event EventHandler<DataObjectChangedEventArgs>? DataUpdated;
    public event EventHandler<DataObjectChangedEventArgs>? DataDeleted;
    public event EventHandler<DataObjectChangedEventArgs>? DataChanged;
    public event EventHandler<SimpleAsyncEventArgs>? BulkOperationStarted;
    public event EventHandler<SimpleAsyncEventArgs>? BulkOperationCompleted;

    /// <summary>
    /// Open requires the file to exist already. Create is the member that makes a new one.
    /// </summary>
    public virtual async Task Open(LocalStorageInfo info, IProjectUser currentUser)
    {
        if (!File.Exists(info.Filepath))
            throw new FileNotFoundException("Database does not exist", info.Filepath);
        await OpenConnection(info, currentUser);
    }

    /// <summary>
    /// Creates the file (an empty SQLite database) and opens it; a template's record types, traits,
    /// record type traits and template data become its tables, columns and entities.
    /// </summary>
    public virtual async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate? template = null, bool isEmpty = false)
    {
        // Only the folder is created here. A path without a folder part skips this step.
        var directory = Path.GetDirectoryName(info.Filepath);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        await OpenConnection(info, currentUser);
        // A template is loaded only after the connection and the tables are ready, because its
        // inserts go through them. Setting isEmpty skips the template even when one is given.
        if (template != null && !isEmpty)
            await LoadTemplate(template);
    }

    private async Task OpenConnection(LocalStorageInfo info, IProjectUser currentUser)
    {
        // Closing first releases any earlier connection and clears its tables before the new file
        // is read. Closed is raised only if a connection was open.
        Close();
        StorageInfo = info;
        CurrentUser = currentUser;
        Connections = new GenericSqliteConnection(info, Logger, GeospatialConverter!);
        // Bulk operation events of the connection are raised again with this storage as the
        // sender.
        Connections.BulkOperationStarted += (s, e) => BulkOperationStarted?.Invoke(this, e);
        Connections.BulkOperationCompleted += (s, e) => BulkOperationCompleted?.Invoke(this, e);
        // The connection must be initialized before LoadTables queries it. The tables must be
        // loaded before the settings are read, because GetSetting only finds entities once
        // HasEntityTable sees the entity table.
        await Connections.Initialize();
        await LoadTables();
        // Without a stored template info, one is built from the storage info: its name, its color,
        // and its icon or 0 when the icon is null.
        ProjectTemplateInfo = new ProjectTemplateInfo(
            await GetSetting<TemplateInfo>(ProjectTemplateInfoKey) ?? new TemplateInfo(info.Name, info.Icon ?? 0, info.Color),
            await GetProjectHierarchy());
        // IsInitialized becomes true and Initialized is raised only after tables and template info
        // are loaded. If any earlier step throws, both stay unset.
        IsInitialized = true;
        Initialized?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Reads the tables and views of the file and builds a record type for each record table.
    /// </summary>
    private async Task LoadTables()
    {
        var connection = Connections!;
        // Views are only listed, while tables also get their columns read.
        var rows = await ExecuteQuery($"SELECT [name], [type] FROM [{MasterTable}] WHERE [type] IN ('table', 'view')", tableName: MasterTable);
        SqlTables = new Dictionary<string, IReadOnlyList<ColumnInfo>>();
        SqlViews = new HashSet<string>();
        foreach (var row in rows)
        {
            var name = row.Value<string>("name")!;
            if (row.Value<string>("type") == "view")
                SqlViews.Add(name);
            else
                SqlTables[name] = await TryGetColumnInfo(name, connection);
        }

        // The connection learns the entity table's row shape only when the file already has that
        // table.
        if (HasEntityTable)
            connection.DefineTable(EntityTable, new JObject { { "type", 0 }, { "id", string.Empty }, { "entity", string.Empty } });

        _recordTables = new Dictionary<string, TableInfo>();
        // Only tables that pass IsRecordTable become record types, so system, GeoPackage, R-tree
        // and galsanex_ tables are left out.
        foreach (var (tableName, columns) in SqlTables.Where(t => IsRecordTable(t.Key)))
        {
            // The entity whose id equals the table name describes the record type. Without one, a
            // record type is built from the table name alone.
            var recordType = (HasEntityTable ? await LookupGalsanexEntity<RecordType>(tableName) : null)
                             ?? new RecordType(tableName, StyleMetaData.Empty, null, null, null, tableName);
            Cache.TrackDomainObject(recordType, this);
            var tableColumns = new List<TraitInfo>();
            // The oid column is the row id that Delete uses to find rows, so it never becomes a
            // trait.
            foreach (var column in columns.Where(c => c.Name != "oid"))
            {
                var (dataType, valueType) = SqlHelpers.ToDataType(column.Type);
                // Columns whose declared SQL type maps to no data type are skipped with a warning,
                // and their values cannot be reached through traits.
                if (dataType == null)
                {
                    Logger.Warn($"Skipping column {tableName}.{column.Name} of unknown type {column.Type}");
                    continue;
                }

                var trait = new Trait(column.Name, dataType.Value, (int?)valueType);
                // The trait id comes from the trait itself. A trait already cached, or already
                // found as a column of a table read earlier in this loop, is reused before the
                // entity or the new object. Because GetTrait searches the dictionary being filled
                // here, the same column in two tables shares one Trait.
                trait.SetId(IdConventions.GetTraitId(trait));
                trait = GetTrait(trait.Id) ?? (HasEntityTable ? await LookupGalsanexEntity<Trait>(trait.Id) : null) ?? trait;
                Cache.TrackDomainObject(trait, this);
                // The record type trait id joins the two ids with a dot: record type "trees" and
                // trait "t1" give "trees.t1".
                tableColumns.Add(new TraitInfo(trait, column, new RecordTypeTrait(recordType, trait, id: recordType.Id + "." + trait.Id)));
            }

            // FetchRecordTypeTraitInfo returns the final list of column infos. Only the record
            // type traits in that list are tracked.
            var traitInfo = await FetchRecordTypeTraitInfo(connection, tableColumns, recordType);
            foreach (var info in traitInfo)
                Cache.TrackDomainObject(info.RecordTypeTrait, this);
            _recordTables[recordType.Id] = new TableInfo(recordType, traitInfo.OrderBy(t => t.Column.ColumnId).ToList(), recordType.Id);
        }

        // Record types kept only as entities (no column yet, or a group of other record types)
        if (HasEntityTable)
        {
            foreach (var recordType in await FetchEntities<RecordType>(GalsanexDataType.RecordType))
            {
                // A record type that has a table keeps the TableInfo built from it. A record type
                // known only as an entity gets an empty column list.
                if (!_recordTables.ContainsKey(recordType.Id))
                    _recordTables[recordType.Id] = new TableInfo(recordType, Array.Empty<TraitInfo>(), recordType.Id);
            }
        }
    }

    /// <summary>
    /// The first four prefixes ignore case, so "GPKG_contents" and "Sqlite_stat1" are excluded.
    /// "__" is matched exactly.
    /// </summary>
    private static bool IsRecordTable(string tableName) =>
        !tableName.StartsWith("galsanex_", StringComparison.OrdinalIgnoreCase) &&
        !tableName.StartsWith("sqlite_", StringComparison.OrdinalIgnoreCase) &&
        !tableName.StartsWith("gpkg", StringComparison.OrdinalIgnoreCase) &&
        !tableName.StartsWith("rtree_", StringComparison.OrdinalIgnoreCase) &&
        !tableName.StartsWith("__", StringComparison.Ordinal);

    /// <summary>
    /// The columns of a table (pragma table_info).
    /// </summary>
    private async Task<IReadOnlyList<ColumnInfo>> TryGetColumnInfo(string tableName, GenericSqliteConnection connection)
    {
        var rows = await connection.ExecuteQueryAsync(MasterTable, "SELECT * FROM pragma_table_info(@table)",
            new Dictionary<string, object?> { { "@table", tableName } }, CancellationToken.None);
        // A null result from the connection becomes an empty list.
        return rows?.Select(r => r.ToObject<ColumnInfo>()!).ToList() ?? new List<ColumnInfo>();
    }

    internal async Task<IList<JObject>> ExecuteQuery(string sql, IDictionary<string, object>? parameters = null, string? tableName = null, CancellationToken? token = default)
    {
        // The caller's parameters are copied into a dictionary with nullable values. A missing
        // table name falls back to sqlite_master, and a missing token becomes
        // CancellationToken.None.
        var result = await Connections!.ExecuteQueryAsync(tableName ?? MasterTable, sql,
            parameters?.ToDictionary(p => p.Key, p => (object?)p.Value) ?? new Dictionary<string, object?>(), token ?? CancellationToken.None);
        return result ?? new List<JObject>();
    }

    public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql, IDictionary<string, object>? parameters = null)
    {
        return await ExecuteQuery(sql, parameters, tableName);
    }

    /// <summary>
    /// Runs synchronously on the store and needs an open connection.
    /// </summary>
    public void ExecuteNonQuery(string sql, Dictionary<string, object>? parameters = null)
    {
        Connections!.Store.ExecuteNonQuery(sql, parameters);
    }

    protected async Task LoadTemplate(ProjectTemplate template)
    {
        // All template objects are inserted inside one bulk operation, in this order: record
        // types, traits, record type traits, then template data.
        await StartBulkOperation();
        foreach (var recordType in template.Forms ?? new List<RecordType>())
            await Insert(recordType);
        foreach (var trait in template.Traits ?? new List<Trait>())
            await Insert(trait);
        foreach (var recordTypeTrait in template.FormTraits ?? new List<RecordTypeTrait>())
            await Insert(recordTypeTrait);
        foreach (var templateData in template.TemplateData ?? new List<TemplateData>())
            await Insert(templateData);
        await CompleteBulkOperation();
        // The template info is saved only after the bulk operation has completed.
        if (template.TemplateInfo != null)
            await SaveSettingAsync(ProjectTemplateInfoKey, null, template.TemplateInfo);
    }

    /// <summary>
    /// Does nothing when no connection is open. Otherwise it clears the loaded tables and views, so
    /// RecordTables reads as empty until the next open.
    /// </summary>
    public virtual void Close()
    {
        if (Connections == null)
            return;
        Logger.Debug("Closing " + Connections.FilePath);
        Connections.CloseAsync().GetAwaiter().GetResult();
        Connections = null;
        _recordTables = null;
        SqlTables = null;
        SqlViews = null;
        IsInitialized = false;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    public async Task CloseAsync()
    {
        // Runs the synchronous Close on the thread pool.
        await Task.Run(Close);
    }

    public void Dispose()
    {
        Close();
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
    }

    public Task StartBulkOperation() => Connections!.StartBulkOperation();

    public Task CompleteBulkOperation() => Connections!.CompleteBulkOperation();

    /* data objects */

    public async Task Insert<T>(T data) where T : GalsanexObject
    {
        switch (data)
        {
            case RecordType recordType:
                // Adding a record type changes the record type tree, so the cached tree is reset.
                await InsertRecordType(recordType);
                Cache.ResetFormTreeCache();
                break;
            case Trait trait:
                await InsertTrait(trait);
                break;
            case RecordTypeTrait recordTypeTrait:
                await InsertRecordTypeTrait(recordTypeTrait);
                // Only the cached traits of the affected record type are reset.
                Cache.ResetFormTraitCache(recordTypeTrait.RecordTypeId);
                break;
            case TemplateData:
            case Setting:
                await InsertOrReplaceGalsanexEntityMetaData(data);
                break;
            case Record record:
                await InsertRecord(record);
                break;
            case Attachment attachment:
                // The attachment table is created if needed before each attachment insert.
                await Connections!.Connection.CreateTableAsync<AttachmentSqlHelper.AttachmentPOCO>();
                await AttachmentSqlHelper.Insert(this, (AttachmentEntity)attachment.ToEntity(CurrentUser?.Id, ChangeType.Insert));
                break;
            case Link link:
                // Links are held by the link columns of the owning record; the object is only tracked.
                Cache.TrackDomainObject(link, this);
                break;
            case TraitDataBase:
                // Trait data can only be stored through Insert(traitData, record), which writes it
                // into the record's row.
                throw new InvalidOperationException("TraitData must be inserted in the context of a Record");
            default:
                throw new ArgumentOutOfRangeException(nameof(data));
        }

        // The timestamp and the events follow only a successful branch. A throwing branch leaves
        // both untouched.
        LastLocalChange = DateTime.Now;
        RaiseDataInserted(new DataObjectChangedEventArgs(data, ChangeType.Insert));
    }

    public async Task Update<T>(T data) where T : GalsanexObject
    {
        switch (data)
        {
            case RecordType recordType:
                await UpdateRecordType(recordType);
                Cache.ResetFormTreeCache();
                break;
            case Trait trait:
                await UpdateTrait(trait);
                break;
            case RecordTypeTrait recordTypeTrait:
                await UpdateRecordTypeTrait(recordTypeTrait);
                Cache.ResetFormTraitCache(recordTypeTrait.RecordTypeId);
                break;
            case TemplateData templateData:
                await UpdateTemplateData(templateData);
                break;
            case Setting:
                await InsertOrReplaceGalsanexEntityMetaData(data);
                break;
            case Record record:
                await UpsertRecord(record);
                break;
            case TraitDataBase traitData:
                // The owning record is resolved and rewritten with this value. The early return
                // means this call raises no update event itself; the nested Update of the record
                // raises one for the record instead.
                await Update(traitData, await GetTraitDataRecord(traitData.Id) ?? throw new InvalidOperationException($"No record holds trait data {traitData.Id}"));
                return;
            case Attachment attachment:
                await AttachmentSqlHelper.Update(this, (AttachmentEntity)attachment.ToEntity(CurrentUser?.Id, ChangeType.Update));
                break;
            case Link link:
                Cache.TrackDomainObject(link, this);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(data));
        }

        LastLocalChange = DateTime.Now;
        RaiseDataUpdated(new DataObjectChangedEventArgs(data, ChangeType.Update));
    }

    public async Task Delete<T>(T data) where T : GalsanexObject
    {
        switch (data)
        {
            case RecordType recordType:
                // The record type's records are deleted within a transaction, or within the
                // current one if a transaction is already running.
                await Connections!.StartOrContinueTransaction(t => deleteRecords(recordType, t));
                Cache.ResetFormTreeCache();
                break;
            case Trait trait:
                await DeleteTraitEntity(trait);
                break;
            case RecordTypeTrait recordTypeTrait:
                await DeleteColumn(recordTypeTrait);
                await DeleteEntityMetaData(recordTypeTrait);
                // TableInfo is replaced with a copy that no longer lists the column, so later
                // lookups stop seeing it.
                if (_recordTables!.TryGetValue(recordTypeTrait.RecordTypeId, out var table))
                    _recordTables[recordTypeTrait.RecordTypeId] = table with { Columns = table.Columns.Where(c => c.RecordTypeTrait.Id != recordTypeTrait.Id).ToList() };
                Cache.ResetFormTraitCache(recordTypeTrait.RecordTypeId);
                break;
            case TemplateData:
            case Setting:
                await DeleteGalsanexEntityMetaData(data.EntityType, data.Id);
                break;
            case Record record:
                // The row is found by the oid that IdConventions derives from the record id. A
                // matching row in the extended table is removed too when that table exists.
                await Connections!.ExecuteAsync($"DELETE FROM [{record.RecordTypeId}] WHERE [oid] = ?", IdConventions.GetRowIdFromRecord(record));
                if (SqlTables?.ContainsKey(record.RecordType.GetExtendedRecordTableName()) == true)
                    await Connections.ExecuteAsync($"DELETE FROM [{record.RecordType.GetExtendedRecordTableName()}] WHERE [oid] = ?", IdConventions.GetRowIdFromRecord(record));
                break;
            case TraitDataBase traitData:
            {
                var record = await GetTraitDataRecord(traitData.Id) ?? throw new InvalidOperationException($"No record holds trait data {traitData.Id}");
                // The value is removed by rewriting the record with null for the record type trait
                // that holds it. This only works when that trait data is among the record's loaded
                // data, and it raises the record's update events as well.
                var recordTypeTrait = record.CachedTraitData?.FirstOrDefault(t => t.Value.Id == traitData.Id).Key;
                if (recordTypeTrait != null)
                    await Update(record.With(recordTypeTrait, null));
                break;
            }
            case Attachment attachment:
                await AttachmentSqlHelper.Delete(this, attachment.Id);
                break;
            // Links live in the link columns of records, so there is nothing to delete here.
            case Link:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(data));
        }

        // The object leaves the cache after every branch that did not throw.
        Cache.TryRemove(data.ToKey());
        LastLocalChange = DateTime.Now;
        RaiseDataDeleted(new DataObjectChangedEventArgs(data, ChangeType.Delete));
    }

    public async Task Insert(TraitDataBase traitData, Record record)
    {
        // The first record type trait of the record's type that uses the trait is taken. When
        // there is none, the call throws.
        var recordTypeTrait = (await GetRecordTypeTraits(record.RecordType)).FirstOrDefault(t => t.TraitId == traitData.TraitId)
                              ?? throw new InvalidOperationException($"{record.RecordType.Name} has no trait {traitData.TraitId}");
        await Update(record.With(recordTypeTrait, traitData));
    }

    /// <summary>
    /// Insert and update both write the whole record, so they share one path.
    /// </summary>
    public Task Update(TraitDataBase traitData, Record record) => Insert(traitData, record);

    public async Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : GalsanexObject
    {
        // Each object is checked with Exists and then updated or inserted. All of this runs in one
        // transaction, or in the one already running.
        await Connections!.StartOrContinueTransaction(async () =>
        {
            foreach (var data in dataobjects)
            {
                if (await Exists(data.EntityType, data.Id))
                    await Update(data);
                else
                    await Insert(data);
            }
        });
    }

    public async Task<bool> Exists(GalsanexDataType dataType, string id)
    {
        // A cached id counts as existing without touching the file.
        if (Cache.HasCachedId(dataType, id))
            return true;
        // Record ids without '_', or ids that give no row id, are rejected before a lookup runs.
        // Template data and settings are counted in the entity table only when it exists. Any
        // other type, such as Link, gives false.
        return dataType switch
        {
            GalsanexDataType.RecordType => RecordTables.ContainsKey(id),
            GalsanexDataType.Trait => await LookupAsync<Trait>(id) != null,
            GalsanexDataType.RecordTypeTrait => LookupRecordTypeTrait(id) != null,
            GalsanexDataType.Record => id.Contains('_') && IdConventions.GetRowIdFromRecordId(id) != null && await LookupRecord(id) != null,
            GalsanexDataType.Attachment => await AttachmentSqlHelper.Lookup(this, id) != null,
            GalsanexDataType.TemplateData or GalsanexDataType.Setting => HasEntityTable &&
                (await Connections!.EntityTable.Where(e => e.Id == id && e.EntityType == dataType).CountAsync()) > 0,
            _ => false
        };
    }

    public T? TryGetFromCache<T>(string id) where T : class, IGalsanexData => Cache.TryGetCacheObject<T>(id);

    public T? TryGetFromCache<T>(GalsanexDataType entityType, string id) where T : class => Cache.TryGetCacheObject<T>(entityType, id);

    public bool IsTracked(GalsanexObject galsanexObject) => Cache.IsTracked(galsanexObject);

    /// <summary>
    /// Untracking an object leaves it undisposed. Untracking by type and id disposes by default.
    /// </summary>
    public bool StopTracking(GalsanexObject galsanexObject) => Cache.TryRemove(galsanexObject.ToKey(), galsanexObject, false);

    public bool StopTracking(GalsanexDataType type, string id, bool dispose = true) => Cache.TryRemove((type, id), null, dispose);

    public async Task<T?> LookupReservedAsync<T>(string reservedName) where T : GalsanexObject
    {
        // Scans every object of the type and returns null when none carries the reserved name.
        // Types that FetchAll does not support throw.
        await foreach (var item in FetchAll<T>())
        {
            if ((item as GalsanexData)?.ReservedName == reservedName)
                return item;
        }

        return null;
    }

    /// <summary>
    /// Every object of the type: record types and record type traits from the tables, traits from the
    /// columns and the entities, records from the rows, the rest from the entities.
    /// </summary>
    public async IAsyncEnumerable<T> FetchAll<T>() where T : GalsanexObject
    {
        // Types without a branch here throw NotSupportedException. OfType then keeps the items
        // that are T.
        IEnumerable<GalsanexObject> items = GalsanexDataTypeExtensions.GetDataType<T>() switch
        {
            GalsanexDataType.RecordType => RecordTables.Values.Select(t => t.RecordType),
            GalsanexDataType.Trait => await GetTraits(new TraitQuery()),
            GalsanexDataType.RecordTypeTrait => RecordTables.Values.SelectMany(t => t.Columns).Select(c => c.RecordTypeTrait),
            GalsanexDataType.TemplateData => await this.SearchTemplateData(new TemplateDataQuery(), null),
            GalsanexDataType.Setting => await FetchEntities<Setting>(GalsanexDataType.Setting),
            GalsanexDataType.Record => await SearchRecords(new RecordQuery()),
            var other => throw new NotSupportedException($"Fetching all {other} is not supported")
        };
        foreach (var item in items.OfType<T>())
            yield return item;
    }

    private async Task<IReadOnlyList<T>> FetchEntities<T>(GalsanexDataType type) where T : GalsanexObject
    {
        // Without the entity table, the result is an empty array.
        if (!HasEntityTable)
            return Array.Empty<T>();
        var items = new List<T>();
        foreach (var entity in await Connections!.EntityTable.Where(e => e.EntityType == type).ToListAsync())
        {
            // Entities with no JSON, or whose JSON converts to null, are skipped.
            if (entity.EntityJson != null && await GetConvertedGalsanexEntity<T>(type, entity.EntityJson) is { } item)
                items.Add(item);
        }

        return items;
    }

    private async Task<T?> LookupGalsanexEntity<T>(string id) where T : GalsanexObject
    {
        if (!HasEntityTable)
            return null;
        var type = GalsanexDataTypeExtensions.GetDataType<T>();
        // An entity is matched by both its id and its data type, so the same id may occur under
        // different types.
        var entity = await Connections!.EntityTable.Where(e => e.Id == id && e.EntityType == type).FirstOrDefaultAsync();
        return entity?.EntityJson == null ? null : await GetConvertedGalsanexEntity<T>(type, entity.EntityJson);
    }

    /// <summary>
    /// The cache is checked first, then every loaded column.
    /// </summary>
    private Trait? GetTrait(string id) =>
        Cache.TryGetCacheObject<Trait>(id) ?? RecordTables.Values.SelectMany(t => t.Columns).FirstOrDefault(c => c.Trait.Id == id)?.Trait;

    /// <summary>
    /// A stored trait with the same id can stand for the new one when it holds the same kind of data.
    /// </summary>
    private static bool TraitCanBeReused(Trait trait, Trait existing) =>
        trait.Name == existing.Name && trait.DataType == existing.DataType && trait.ValueType == existing.ValueType &&
        trait.RelatedRecordTypeId == existing.RelatedRecordTypeId;

    /* record types, traits and record type traits */

    public Task<string[]> GetProjectHierarchy() => StorageExtensions.GetProjectHierarchy(this);

    /// <summary>
    /// Returns a snapshot list of the record types currently loaded.
    /// </summary>
    public Task<IReadOnlyList<RecordType>> GetForms() =>
        Task.FromResult<IReadOnlyList<RecordType>>(RecordTables.Values.Select(t => t.RecordType).ToList());

    public Task<IReadOnlyList<RecordType>> GetRecordTypes() => GetForms();

    public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes() => GetRootForms();

    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false) => GetChildForms(recordType, recurse);

    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false) => GetChildForms(recordTypeId, recurse);

    public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType) => GetLeafForms(recordType);

    public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType) => GetChildFormsWithRelationship(recordType, relatedRecordType);

    public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType) => GetRelatedForms(recordType);

    /// <summary>
    /// A root has neither a group parent nor a subsection parent.
    /// </summary>
    public Task<IReadOnlyCollection<RecordType>> GetRootForms() =>
        Task.FromResult<IReadOnlyCollection<RecordType>>(RecordTables.Values.Select(t => t.RecordType)
            .Where(r => r.GroupParentId == null && r.SubsectionParentId == null).ToList());

    private IReadOnlyCollection<RecordType> GetChildRecordTypes(RecordType recordType) =>
        RecordTables.Where(t => isGroupChildTable(t, recordType)).Select(t => t.Value.RecordType).ToList();

    public Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false) => GetChildForms(recordType.Id, recurse);

    public Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false)
    {
        var children = new List<RecordType>();
        // Children are collected one level at a time. Given A→B→C, a call for A without recurse
        // gives [B], and with recurse gives [B, C].
        var level = RecordTables.Values.Select(t => t.RecordType).Where(r => r.GroupParentId == formId).ToList();
        while (level.Count > 0)
        {
            children.AddRange(level);
            if (!recurse)
                break;
            level = RecordTables.Values.Select(t => t.RecordType).Where(r => level.Any(p => p.Id == r.GroupParentId)).ToList();
        }

        return Task.FromResult<IReadOnlyCollection<RecordType>>(children);
    }

    /// <summary>
    /// The record types below <paramref name="recordType"/> that have no children; the record type itself
    /// when it has none.
    /// </summary>
    public async Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType)
    {
        var all = await GetChildForms(recordType, true);
        // A leaf has no child among the descendants. Given A→B→C and A→D, the result for A is [C,
        // D]. A record type with no children returns itself.
        var leaves = all.Where(c => all.All(o => o.GroupParentId != c.Id)).ToList();
        return leaves.Count > 0 ? leaves : new List<RecordType> { recordType };
    }

    public async Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType, RecordType relatedRecordType)
    {
        var result = new List<RecordType>();
        foreach (var child in await GetChildForms(recordType, true))
        {
            // A column's related record type comes from its record type trait first, then from its
            // trait.
            if (RecordTables.TryGetValue(child.Id, out var table) &&
                table.Columns.Any(c => (c.RecordTypeTrait.RelatedRecordTypeId ?? c.Trait.RelatedRecordTypeId) == relatedRecordType.Id))
                result.Add(child);
        }

        return result;
    }

    public async Task<bool> IsDescendent(RecordType recordType, string formId)
    {
        // Walks up through GroupParentId and returns true when recordType itself, or any ancestor,
        // has the id formId. The walk ends at a root, or at a parent id that resolves to nothing.
        for (RecordType? current = recordType; current != null; current = current.GroupParentId == null ? null : await LookupAsync<RecordType>(current.GroupParentId))
        {
            if (current.Id == formId)
                return true;
        }

        return false;
    }

    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType) => GetRecordTypeTraits(recordType.Id);

    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string formId) =>
        Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>(RecordTables.TryGetValue(formId, out var table)
            ? table.Columns.Select(c => c.RecordTypeTrait).ToList()
            : new List<RecordTypeTrait>());

    public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
    {
        var recordTypeTraits = RecordTables.Values.SelectMany(t => t.Columns).Select(c => c.RecordTypeTrait)
            .Where(t => (query.TraitId == null || t.TraitId == query.TraitId) && (query.RecordTypeId == null || t.RecordTypeId == query.RecordTypeId));
        // Index picks the match at that position, so index 1 gives the second match or none.
        if (query.Index != null)
            recordTypeTraits = recordTypeTraits.Skip(query.Index.Value).Take(1);
        return Task.FromResult<IReadOnlyCollection<RecordTypeTrait>>(recordTypeTraits.ToList());
    }

    public async Task<RecordTypeTrait?> GetRecordTypeTrait(RecordType recordType, Trait trait, int index = 0) =>
        (await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, recordType.Id, index))).FirstOrDefault();

    public async Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType) => (await GetRecordTypeTraits(recordType)).Select(t => t.Trait).ToList();

    public async Task<IReadOnlyCollection<Trait>> GetTraits(string formId) => (await GetRecordTypeTraits(formId)).Select(t => t.Trait).ToList();

    public async Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
    {
        // With a RecordTypeId, only that table's traits are used. Without one, entity-only traits
        // are added as well. DistinctBy keeps the first trait of each id, so a column's trait wins
        // over an entity with the same id.
        var traits = RecordTables.Values.Where(t => queryData.RecordTypeId == null || t.RecordType.Id == queryData.RecordTypeId)
            .SelectMany(t => t.Columns).Select(c => c.Trait).ToList();
        if (queryData.RecordTypeId == null)
            traits.AddRange(await FetchEntities<Trait>(GalsanexDataType.Trait));
        var result = traits.DistinctBy(t => t.Id).Where(t =>
            (queryData.DataType == null || t.DataType == queryData.DataType) &&
            (queryData.ValueType == null || t.ValueType == queryData.ValueType) &&
            (queryData.RelatedRecordTypeId == null || t.RelatedRecordTypeId == queryData.RelatedRecordTypeId) &&
            (queryData.MetaDataContains == null || JsonConvert.SerializeObject(t.MetaData).Contains(queryData.MetaDataContains)) &&
            (queryData.TraitFilter == null || queryData.TraitFilter(t)));
        // Limit is applied after all filters.
        return (queryData.Limit == null ? result : result.Take(queryData.Limit.Value)).ToList();
    }

    public Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query) => this.SearchTemplateData(query, null);

    public async Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType) => (await GetRelationships(recordType)).RelatedForms;

    public async Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType) => (await GetRelationships(recordType)).ReferencedFormTraits;

    /// <summary>
    /// The record types that the link columns of <paramref name="recordType"/> point at, and the link
    /// columns of other record types that point at it.
    /// </summary>
    public async Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)> GetRelationships(RecordType recordType)
    {
        var related = new List<RecordType>();
        // Only link columns count. Related ids that resolve to no record type are skipped, and
        // each related record type appears once.
        foreach (var column in RecordTables.TryGetValue(recordType.Id, out var table) ? table.Columns : Array.Empty<TraitInfo>())
        {
            var relatedId = column.RecordTypeTrait.RelatedRecordTypeId ?? column.Trait.RelatedRecordTypeId;
            if (column.Trait.DataType == DataType.Link && relatedId != null && await LookupAsync<RecordType>(relatedId) is { } relatedType && !related.Contains(relatedType))
                related.Add(relatedType);
        }

        // Link columns of the record type itself are left out of the referencing list.
        var referencing = RecordTables.Values.Where(t => t.RecordType.Id != recordType.Id).SelectMany(t => t.Columns)
            .Where(c => c.Trait.DataType == DataType.Link && (c.RecordTypeTrait.RelatedRecordTypeId ?? c.Trait.RelatedRecordTypeId) == recordType.Id)
            .Select(c => c.RecordTypeTrait).ToList();
        return (related, referencing);
    }

    public async Task<bool> HasData(RecordTypeTrait recordTypeTrait)
    {
        // Gives false when the record type has no table in the file, or when no loaded column has
        // this record type trait.
        if (SqlTables?.ContainsKey(recordTypeTrait.RecordTypeId) != true || LookupTraitInfoByRecordTypeTraitId(recordTypeTrait.Id) is not { } info)
            return false;
        // The column has data when at least one row holds a non-null value.
        return await Connections!.ExecuteScalarAsync<long>($"SELECT COUNT(*) FROM [{recordTypeTrait.RecordTypeId}] WHERE [{info.Column.Name}] IS NOT NULL") > 0;
    }

    public async Task<bool> HasData(Trait trait, string? formId = null)
    {
        foreach (var column in RecordTables.Values.SelectMany(t => t.Columns).Where(c => c.Trait.Id == trait.Id))
        {
            // A formId limits the check to record types at or below that form.
            if ((formId == null || await IsDescendent(column.RecordTypeTrait.RecordType, formId)) && await HasData(column.RecordTypeTrait))
                return true;
        }

        return false;
    }

    public Task<bool> HasData(RecordType recordType, bool recordsOnly = false) => RecordExists(recordType, recordsOnly);

    public async Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken = default)
    {
        var forms = await FetchAll<RecordType>().ToListAsync();
        var traits = await FetchAll<Trait>().ToListAsync();
        var formTraits = await FetchAll<RecordTypeTrait>().ToListAsync();
        cancellationToken?.ThrowIfCancellationRequested();
        // Sequence number template data is left out of the exported template.
        var templateData = (await GetTemplateData(new TemplateDataQuery())).Where(f => f.DataType != TemplateDataType.SequenceNumber).ToList();
        // Without a stored template info, the export uses the database name, icon 0 and an empty
        // color.
        var templateInfo = await GetSetting<TemplateInfo>(ProjectTemplateInfoKey) ?? new TemplateInfo(ActiveDatabaseName, 0, string.Empty);
        return new ProjectTemplate(templateInfo, forms, traits, formTraits) { TemplateData = templateData, Srid = ProjectSrid };
    }

    public IDataStorage GetDataStorage() => this;

    public async Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
    {
        // The property changes only after the setting was saved, so a failed save leaves it as it
        // was.
        await SaveSettingAsync(ProjectTemplateInfoKey, null, info.TemplateInfo);
        ProjectTemplateInfo = info;
    }

    /* records */

    public IAsyncEnumerable<Record> GetRecords(RecordType recordType) => ConvertToRecords(recordType);

    public async Task<IReadOnlyCollection<TraitDataBase>> GetTraitDatas(RecordTypeTrait recordTypeTrait)
    {
        var traitDatas = new List<TraitDataBase>();
        if (await LookupAsync<RecordType>(recordTypeTrait.RecordTypeId) is { } recordType)
        {
            await foreach (var record in GetRecords(recordType))
                traitDatas.AddRange((await record.FetchTraitData()).Where(t => t.Key.Id == recordTypeTrait.Id && t.Value != null).Select(t => t.Value));
        }

        return traitDatas;
    }

    public async Task<IReadOnlyCollection<Record>> GetChildRecords(Record record, bool recurse = false)
    {
        var links = await FetchAll<Link>().ToListAsync();
        var children = new List<Record>();
        var seen = new HashSet<string> { record.Id };
        // A breadth-first walk starts at the record. The seen set means each target is visited
        // once, even with cycles or several links to it.
        var parents = new Queue<string>(new[] { record.Id });
        while (parents.Count > 0)
        {
            var parentId = parents.Dequeue();
            // seen.Add runs as the filter is enumerated, so it marks targets while the walk goes
            // on. Without recurse, only direct children are returned.
            foreach (var link in links.Where(l => l.RecordId == parentId && seen.Add(l.TargetRecordId)))
            {
                // Link targets that resolve to no record are skipped.
                if (await LookupAsync<Record>(link.TargetRecordId) is not { } child)
                    continue;
                children.Add(child);
                if (recurse)
                    parents.Enqueue(child.Id);
            }
        }

        return children;
    }

    public Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = default) =>
        GenericSqliteStorageQuery.SearchRecords(this, queryData, token);

    public async Task<Record?> LookupRecordByName(string name) =>
        (await SearchRecords(new RecordQuery { SearchString = name, RecordNameSearch = true, Limit = 1 })).FirstOrDefault();

    /// <summary>
    /// The record id comes from the cache's trait data map first, and otherwise is derived from the
    /// trait data id.
    /// </summary>
    public async Task<Record?> GetTraitDataRecord(string traitDataId) =>
        await LookupAsync<Record>(Cache.TryGetRecordIdFromTraitDataId(traitDataId) ?? IdConventions.GetRecordIdFromTraitDataId(traitDataId));

    public async Task<long> GetLocalCount<T>() where T : GalsanexData
    {
        // Records are counted by a count-only query, which leaves the number in
        // QueryMetaData.Count, or 0 when none is set. Other types are counted by enumerating them
        // all.
        if (GalsanexDataTypeExtensions.GetDataType<T>() != GalsanexDataType.Record)
            return await FetchAll<T>().CountAsync();
        var query = new RecordQuery { QueryMetaData = new QueryMetaData { CountOnly = true } };
        await SearchRecords(query);
        return query.QueryMetaData.Count ?? 0;
    }

    /// <summary>
    /// Links held by the link columns of other records that point at <paramref name="record"/>.
    /// </summary>
    public async Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
    {
        var links = new List<Link>();
        foreach (var source in await SearchRecords(new RecordQuery { RecordId = record.Id }))
        {
            // Only link trait data whose targets include the record produces a link. A cached Link
            // with the same id is reused before a new one is made.
            foreach (var (recordTypeTrait, traitData) in await source.FetchTraitData())
            {
                if (traitData is LinkTraitData link && link.TargetRecordIds.Contains(record.Id))
                    links.Add(Cache.TryGetCacheObject<Link>(new Link(recordTypeTrait, source, record).Id) ?? new Link(recordTypeTrait, source, record));
            }
        }

        return links;
    }

    /// <summary>
    /// Tracks the loaded trait data of <paramref name="record"/> with it.
    /// </summary>
    private void EnsureRecordTraitDataCached(Record record)
    {
        // Each loaded trait data is tracked once, with the record as its owner.
        foreach (var traitData in record.CachedTraitData?.Values ?? Enumerable.Empty<TraitDataBase>())
        {
            if (!Cache.IsTracked(traitData))
                Cache.TrackDomainObject(traitData, record);
        }
    }

    private async Task InsertExtendedRecordData(Record record) => await StoreRecord(record);

    /// <summary>
    /// Brings the loaded trait data of the record for <paramref name="recordTypeTraitId"/> in line with
    /// the stored value.
    /// </summary>
    private void UpdateValueOnRecordStyle(Record record, string recordTypeTraitId, TraitDataEntity value)
    {
        // Takes the first loaded trait data of that record type trait. It receives the stored id
        // and values and is tracked again under the record.
        var traitData = record.CachedTraitData?.FirstOrDefault(t => t.Key.Id == recordTypeTraitId).Value;
        if (traitData != null)
        {
            traitData.SetId(value.Id);
            traitData.Update(value, this);
            Cache.TrackDomainObject(traitData, record);
        }
    }

    /* tables */

    private async Task InsertTable(RecordType recordType, params RecordTypeTrait[] columns)
    {
        // Builds the CREATE TABLE statement, adds the columns to the loaded tables, then creates
        // the table, all inside one transaction, or inside the one already running.
        await Connections!.StartOrContinueTransaction(async t =>
        {
            var sql = await BuildCreateTableStatement(recordType, columns);
            var tableInfo = addRecordTableColumns(recordType, columns);
            await createRecordTable(recordType, sql, tableInfo, t);
        });
    }

    private void CreateColumnSql(RecordTypeTrait column, bool leadingComma, System.Text.StringBuilder sb)
    {
        // The caller asks for a leading comma for every column except the first.
        if (leadingComma)
            sb.Append(", ");
        sb.Append(CreateColumnTypeString(column, null));
    }

    /// <summary>
    /// The column definition: its name (or <paramref name="columnName"/>) and declared type.
    /// </summary>
    private static string CreateColumnTypeString(RecordTypeTrait column, string? columnName) =>
        $"[{columnName ?? IdConventions.ToColumnName(column.Trait)}] {column.Trait.DataType.ToSqliteDataType(column.Trait.ValueType)}";

    /* settings */

    public async Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type = SettingType.Project)
    {
        // The setting is stored as an entity, owned by the current user's id, which is null when
        // there is no user.
        await InsertOrReplaceGalsanexEntityMetaData(new Setting(primaryKey, secondaryKey, value, CurrentUser?.Id, type));
    }

    public async Task<T?> GetSetting<T>(string key, string? secondaryKey = null, SettingType? type = null)
    {
        var setting = await GetSetting(key, secondaryKey, type);
        // A missing setting gives default(T).
        return setting == null ? default : setting.GetValue<T>();
    }

    public async Task<Setting?> GetSetting(string primaryKey, string? secondaryKey, SettingType? type) =>
        (await GetSettings(primaryKey)).FirstOrDefault(s => s.SecondaryKey == secondaryKey && (type == null || s.Type == type));

    public async Task<IReadOnlyCollection<Setting>> GetSettings(string key) =>
        (await FetchEntities<Setting>(GalsanexDataType.Setting)).Where(s => s.Key == key).ToList();

    public async Task<IEnumerable<(T value, string secondaryKey)>> GetSettings<T>(string key) =>
        (await GetSettings(key)).Select(s => (s.GetValue<T>(), s.SecondaryKey!)).ToList();

    public async Task DeleteSetting(string primaryKey, string? secondaryKey = null, SettingType type = SettingType.Project)
    {
        // Deletes only when a matching setting exists, and otherwise does nothing.
        if (await GetSetting(primaryKey, secondaryKey, type) is { } setting)
            await Delete(setting);
    }

    /* users and attachments */

    public Task<IProjectUser?> GetUser(string userId) =>
        Task.FromResult<IProjectUser?>(CurrentUser?.Id == userId ? CurrentUser : userId == ProjectUser.LocalUser.Id ? ProjectUser.LocalUser : null);

    public async IAsyncEnumerable<IProjectUser> GetUsers()
    {
        // The await makes this an async iterator that yields at most the current user.
        await Task.CompletedTask;
        if (CurrentUser != null)
            yield return CurrentUser;
    }

    public Task DeleteAttachment(string id) => AttachmentSqlHelper.Delete(this, id);

    public async Task<bool> HasAttachment(string attachmentId) => await Exists(GalsanexDataType.Attachment, attachmentId);

    public Task DeleteLocalAttachments(Record record) => AttachmentSqlHelper.DeleteAttachmentsForRecordId(record.Id, this);

    // Here each record table gives its record type (one is made from the table name when no entity
    // describes it), so no record is ever left without a record type and there is nothing to delete.
    public Task DeleteOrphanedRecords(string recordTypeId) => Task.CompletedTask;

    /* events */

    protected virtual void RaiseDataInserted(DataObjectChangedEventArgs e)
    {
        // The specific event is raised first, then DataChanged for the same change, and the same
        // order holds for updates and deletes.
        DataInserted?.Invoke(this, e);
        DataChanged?.Invoke(this, e);
    }

    protected virtual void RaiseDataUpdated(DataObjectChangedEventArgs e)
    {
        DataUpdated?.Invoke(this, e);
        DataChanged?.Invoke(this, e);
    }

    protected virtual void RaiseDataDeleted(DataObjectChangedEventArgs e)
    {
        DataDeleted?.Invoke(this, e);
        DataChanged?.Invoke(this, e);
    }
}
