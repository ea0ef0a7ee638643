/*
 * Sets up the local cache and sync database that back Galsanex storage, and answers trait-data
 * deletes and template-data queries against it. The constructor makes the app-data folders, builds
 * the active-link store and the cache, opens a Datasync client over a SQLite file, binds one
 * offline table per entity type, and then snapshots entity Ids from each table into the
 * Outdated*Id arrays. Deleting trait data writes a tombstoned copy into the cache and then saves
 * it through its owning record. Template-data lookups translate a query object into filters on the
 * offline table and return cached model objects.
 */
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.LocalStore.InMemory;
using Microsoft.Datasync.Client.LocalStore.Sqlite;
using Microsoft.Datasync.Client.Query;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.Extensions.Logging;
using SQLite.Interop;
using SQLitePCL;
using Microsoft.Datasync.Client.LocalStore.Sqlite;
using Galsanex.Storage.Exceptions;

namespace Galsanex.Storage;

using Model;
using Model.Query;
using Template;

/// <summary>
///     The main storage facility for Galsanex.  This uses an SQLite store with synchronization through Azure
///     Storage.
/// </summary>
public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
{
    /// <summary>
    ///     Creates a new storage database backed by SQLite using the offline tables of Data Sync.  The client is used to
    ///     sync with the cloud when required.
    /// </summary>
    public DataStorage(IHttpClientFactory clientFactory, ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger("GalsanexStorage");
        Verifier = new ObjectVerifier(clientFactory, loggerFactory, "application/json");
        Debug.EnsureInitialized(loggerFactory);

        // Both folders are created before the stores are built, because ActiveLinkStore and the
        // SQLite file at Cache/cache.db are placed inside them.
        string dir = Path.Combine(FileSystem.AppDataDirectory, "Galsanex", "Cache");
        if (!Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        string activeLinkDir = Path.Combine(FileSystem.AppDataDirectory, "Galsanex", "ActiveLink");
        if (!Directory.Exists(activeLinkDir))
            Directory.CreateDirectory(activeLinkDir);

        ActiveLinkStore = new(activeLinkDir);
        // Cache is given ActiveLinkStore, so the link store has to be built first.
        Cache = new(dir, ActiveLinkStore);

        Debug.WriteLine("Creating Storage Database");
        // ReadWrite plus Create opens cache.db or creates it when it is missing. SharedCache lets
        // connections in this process share one SQLite page cache. Sync calls go to the configured
        // app service location with "/data" appended, and NotifyUserConflictHandler receives any
        // conflicts.
        Database = new(new()
        {
            ConflictHandler = new NotifyUserConflictHandler(),
            Endpoint = new($"{Config.AzureAppServiceLocation}/data"),
            HttpClientFactory = () => clientFactory.CreateClient(),
            Platform = new SQLitePCL_Platform(null),
            Store = new SqliteStore(new()
            {
                DatabasePath = Path.Combine(dir, "cache.db"),
                OpenFlags = SQLiteOpenFlags.ReadWrite | SQLiteOpenFlags.Create | SQLiteOpenFlags.SharedCache,
                
            })
        });

        #region Offline Tables

        Debug.WriteLine("  Setting up offline tables");

        // The tables are bound before the store definition below and before any of the Id queries
        // that read them.
        _configurationTable = Database.GetOfflineTable<Model.Entity.ConfigurationEntity>();
        _flowTable = Database.GetOfflineTable<Model.Entity.FlowEntity>();
        _flowNodeTable = Database.GetOfflineTable<Model.Entity.FlowNodeEntity>();
        _flowLinkTable = Database.GetOfflineTable<Model.Entity.FlowLinkEntity>();
        _groupTable = Database.GetOfflineTable<Model.Entity.GroupEntity>();
        _keywordsTable = Database.GetOfflineTable<Model.Entity.KeywordsEntity>();
        _modelTable = Database.GetOfflineTable<Model.Entity.ModelEntity>();
        _recordTable = Database.GetOfflineTable<Model.Entity.RecordEntity>();
        _reviewTable = Database.GetOfflineTable<Model.Entity.ReviewEntity>();
        _reviewInstanceTable = Database.GetOfflineTable<Model.Entity.ReviewInstanceEntity>();
        _selectionSetTable = Database.GetOfflineTable<Model.Entity.SelectionSetEntity>();
        _sourceTable = Database.GetOfflineTable<Model.Entity.SourceEntity>();
        _templateDataTable = Database.GetOfflineTable<Model.Entity.TemplateDataEntity>();
        _traitsTable = Database.GetOfflineTable<Model.Entity.TraitEntity>();
        _traitDataTable = Database.GetOfflineTable<Model.Entity.TraitDataEntity>();
        _unitRoleTable = Database.GetOfflineTable<Model.Entity.UnitRoleEntity>();
        _usersTable = Database.GetOfflineTable<Model.Entity.UserEntity>();
        _watchedTable = Database.GetOfflineTable<Model.Entity.WatchedEntity>();

        Debug.WriteLine("  Ensuring store");
        Database.DefineTableStore<SqlitePatchInfo>(TableStoreHelpers.SqlitePatchInfo);

        #endregion

        // Each Id snapshot runs synchronously against the local store while the object is being
        // built, so a large table makes construction slower.
        OutdatedFlowId = _flowTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedFlowNodeId = _flowNodeTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedFlowLinkId = _flowLinkTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedGroupId = _groupTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedKeywordsId = _keywordsTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedModelId = _modelTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedRecordId = _recordTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        // Reviews, review instances and watched items keep only rows that are not deleted, with
        // the most recently updated locally first.
        OutdatedReviewId = _reviewTable.CreateQuery()
            .Where(e => e.Deleted == false)
            .OrderByDescending(e => e.LocalUpdated)
            .Select(e => e.Id)
            .ToArray();
        OutdatedReviewInstanceId = _reviewInstanceTable.CreateQuery()
            .Where(e => e.Deleted == false)
            .OrderByDescending(e => e.LocalUpdated)
            .Select(e => e.Id)
            .ToArray();
        OutdatedSelectionSetId = _selectionSetTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedSourceId = _sourceTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        // Only template data with no DisplayText is picked, at most 50 rows. Trait data below uses
        // the same rule with a cap of 500.
        OutdatedTemplateDataId = _templateDataTable.CreateQuery()
            .Where(e => e.DisplayText == null)
            .Take(50)
            .Select(e => e.Id)
            .ToArray();
        OutdatedTraitId = _traitsTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedTraitDataId = _traitDataTable.CreateQuery()
            .Where(e => e.DisplayText == null)
            .Take(500)
            .Select(e => e.Id)
            .ToArray();
        OutdatedUnitRoleId = _unitRoleTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedUsersId = _usersTable.CreateQuery()
            .Select(e => e.Id)
            .ToArray();
        OutdatedWatchedId = _watchedTable.CreateQuery()
            .Where(e => e.Deleted == false)
            .OrderByDescending(e => e.LocalUpdated)
            .Select(e => e.Id)
            .ToArray();
    }

    #region General

    public ILogger Logger { get; }
    public ObjectVerifier Verifier { get; }

    #endregion General

    #region Delete Trait Data

    /// <summary>
    ///     Marks a trait data instance as deleted and updates the record that holds it.
    /// </summary>
    /// <param name="traitData">The trait data to delete.</param>
    public async Task Delete(Model.TraitData.TraitDataBase traitData)
    {
        Logger.Debug("Deleting " + traitData.GetType().Name);

        // The copy keeps the Id but clears the values and the display text and marks the row
        // deleted. Updated is set to Unix milliseconds now, and Version goes up by one, so version
        // 3 becomes 4.
        traitData = traitData with
        {
            Entity = traitData.Entity with
            {
                Deleted = true,
                ValuesArrayJson = null,
                DisplayText = null,
                Updated = DateTimeOffset.Now.ToUnixTimeMilliseconds(),
                Version = traitData.Entity.Version + 1
            }
        };

        // The cache is updated before the record is looked up. The record id comes from the
        // cache's trait-data-to-record mapping, and the record then stores the tombstoned trait
        // data through Update.
        Cache.Update(traitData.Entity, this);
        string recordId = Cache.TryGetRecordIdFromTraitDataId(traitData.Id);
        Record record = await LookupAsync<Record>(recordId);
        await Update(traitData, record);
    }

    #endregion Delete Trait Data

    /// <summary>
    ///     Gets a template data object based on a query
    /// </summary>
    /// <param name="query">The query to execute.</param>
    /// <returns>A template data instance matching the query</returns>
    public async Task<IReadOnlyCollection<TemplateData>> LookupAsync(TemplateDataQuery query)
    {
        // Each non-null field of the query adds one Where clause, and the clauses combine with
        // AND. A query where every field is null reads the whole table.
        ITableQuery<Model.Entity.TemplateDataEntity> tableQuery = TemplateDataTable.CreateQuery();

        if(query.RecordTypeId != null)
            tableQuery = tableQuery.Where(t => t.RecordTypeId == query.RecordTypeId);

        if(query.TraitId != null)
            tableQuery = tableQuery.Where(t => t.TraitId == query.TraitId);

        if(query.Index != null)
            tableQuery = tableQuery.Where(t => t.Index == query.Index);

        // This is a substring match on the stored metadata string, not an exact match on the
        // value.
        if(query.MetaDataContains != null)
            tableQuery = tableQuery.Where(t => t.MetaDataString.Contains(query.MetaDataContains));

        // The enum is compared through its integer value, because the entity stores Type as an
        // int.
        if(query.Type != null)
            tableQuery = tableQuery.Where(t => t.Type == (int)query.Type);

        if(query.ReservedName != null)
            tableQuery = tableQuery.Where(t => t.ReservedName == query.ReservedName);

        // Take applies to the query as it stands here. For example, TraitId "t1" with Limit 10
        // gives the first 10 rows whose TraitId is "t1".
        if(query.Limit != null)
            tableQuery = tableQuery.Take(query.Limit.Value);
        // Only whether OrderBy is set matters here, not its value. When it is set, the rows are
        // always sorted by LocalUpdated, newest first.
        if(query.OrderBy != null)
            tableQuery = tableQuery.OrderByDescending(t => t.LocalUpdated);

        List<TemplateData> objList = [];
        // Entities are turned into TemplateData one at a time through the cache, so objects that
        // are already cached are reused. When no rows match, the list comes back empty.
        await foreach (Model.Entity.TemplateDataEntity entity in tableQuery.ToAsyncEnumerable())
            objList.Add(await Cache.GetOrCreate<TemplateData>(entity, this));

        return objList;
    }
}
