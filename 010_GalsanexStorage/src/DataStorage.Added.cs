/*
 * Adds to the storage class its transaction runner, the setup and teardown of the SQLite offline
 * store and its sync client, template loading, and the queries over template data, records, links,
 * trait data and settings. Most reads follow one path: a table query yields entities, and
 * Cache.GetOrCreate maps each to the storage's domain object before it is returned or yielded.
 * Writes go through Insert, Update and Upsert, and settings are Setting objects saved under a
 * primary key, a secondary key, a type and the current user's id. SetupOfflineStore must run
 * before any table is used; Close tears the store and client down and raises Closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Datasync.Client;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanex.Storage
{
    /// <summary>
    /// Members of <see cref="DataStorage"/> that its callers use and no other piece declares: opening the
    /// offline store, closing, settings, template data and the change events.
    /// </summary>
    public partial class DataStorage : ITransactionalStorage
    {
        /// <summary>
        /// A count of one lets only one DoInTransaction body run at a time, so two callers never
        /// send BEGIN TRANSACTION to the store at once.
        /// </summary>
        private readonly SemaphoreSlim _transactionLock = new SemaphoreSlim(1);
        /// <summary>
        /// Changed only with Interlocked, since callers may enter and leave DoInTransaction on
        /// different threads.
        /// </summary>
        private int _pendingTransactions;

        public event EventHandler Initialized;

        /// <summary>
        /// Transactions running or waiting for the one that runs.
        /// </summary>
        public int PendingTransactions => _pendingTransactions;

        /// <summary>
        /// Runs <paramref name="action"/> as one bulk operation inside one SQLite transaction, one
        /// transaction at a time; what the action returns commits or rolls back its changes, and a
        /// throwing action rolls back.
        /// </summary>
        public async ValueTask DoInTransaction(Func<CancellationToken, ValueTask<DorneBex.DataSync.CloudSync.TransactionCompletionBehavior>> action, CancellationToken cancellationToken = default)
        {
            // Counted before waiting for the lock, so PendingTransactions includes callers still
            // queued; the outer finally lowers it again even when the wait is cancelled.
            Interlocked.Increment(ref _pendingTransactions);
            try
            {
                // Taken outside the try that releases it: if cancellation ends the wait, WaitAsync
                // throws before the lock is held and Release is not called.
                await _transactionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    // The bulk operation starts before BEGIN and completes after COMMIT or
                    // ROLLBACK, in a finally, so it is completed even when the action throws.
                    await StartBulkOperation().ConfigureAwait(false);
                    ExecuteNonQuery("BEGIN TRANSACTION;");
                    // Starting at Cancel means an action that throws never assigns behavior, and
                    // the finally below rolls its changes back.
                    var behavior = DorneBex.DataSync.CloudSync.TransactionCompletionBehavior.Cancel;
                    try
                    {
                        behavior = await action(cancellationToken).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Only an explicit Commit commits; Cancel, or any other value of the enum,
                        // sends ROLLBACK.
                        ExecuteNonQuery(behavior == DorneBex.DataSync.CloudSync.TransactionCompletionBehavior.Commit ? "COMMIT;" : "ROLLBACK;");
                        await CompleteBulkOperation().ConfigureAwait(false);
                    }
                }
                finally
                {
                    // Released only after the bulk operation has completed, so the next queued
                    // transaction starts once this one is fully done.
                    _transactionLock.Release();
                }
            }
            finally
            {
                Interlocked.Decrement(ref _pendingTransactions);
            }
        }

        public event EventHandler Closed;

        public event EventHandler<DataObjectChangedEventArgs> DataInserted;

        public event EventHandler<DataObjectChangedEventArgs> DataUpdated;

        public event EventHandler<DataObjectChangedEventArgs> DataDeleted;

        /// <summary>
        /// Takes the project's new location into the open storage's info; a storage without info is left as it is.
        /// </summary>
        public void UpdateStorageInfoLocation(string location)
        {
            if (StorageInfo != null)
            {
                // A with-expression makes a new record differing only in Location; anything still
                // holding the previous info keeps the old location.
                StorageInfo = StorageInfo with { Location = location };
            }
        }

        /// <summary>
        /// Spatial reference id of the project's geometries, from its storage info.
        /// </summary>
        public int? ProjectSrid => StorageInfo?.Srid;

        /// <summary>
        /// The connection string of the offline store: the path, or a SQLite URI with the open mode.
        /// </summary>
        public static string FilepathToSqliteConnectionString(string filepath, string mode) =>
            string.IsNullOrEmpty(mode) ? filepath : $"file:{filepath}?mode={mode}";

        /// <summary>
        /// Handlers the requests to the project service go through; a local storage has none.
        /// </summary>
        protected virtual IEnumerable<HttpMessageHandler> GetHttpMessageHandlers(LocalStorageInfo info) => Enumerable.Empty<HttpMessageHandler>();

        /// <summary>
        /// Creating may start from no file and makes its folder; opening needs an existing file.
        /// The tables are defined on the store before the client initializes it, and
        /// ActiveDatabasePath is set only once that succeeded.
        /// </summary>
        private async Task SetupOfflineStore(bool isCreating, LocalStorageInfo info)
        {
            string filepath = info.Filepath;
            // Opening an absent file stops here with FileNotFoundException, before any store is
            // built.
            if (!isCreating && !File.Exists(filepath))
            {
                throw new FileNotFoundException("Project database does not exist", filepath);
            }

            var directory = Path.GetDirectoryName(filepath);
            // GetDirectoryName gives an empty string for a bare file name, so no folder is made
            // then; CreateDirectory does nothing for a folder that exists.
            if (isCreating && !string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // With the mode "ro" set by LocalStorageInfo.GetLocalReadonlyInfo, a path such as
            // /data/p.db becomes file:/data/p.db?mode=ro; with no mode the plain path is used.
            Store = new NonQueryExecutingOfflineSQLiteStore(FilepathToSqliteConnectionString(filepath, info.Mode), Logger);
            DefineTables(Store);
            // A local project has no ServiceUri, so the client is given LocalStorageInfo.LocalUri;
            // the handler pipeline comes from GetHttpMessageHandlers, which is empty unless a
            // subclass overrides it.
            DataSyncClient = new DatasyncClient(info.ServiceUri ?? LocalStorageInfo.LocalUri, new DatasyncClientOptions
            {
                OfflineStore = Store,
                HttpPipeline = GetHttpMessageHandlers(info),
                SerializerSettings = JsonSerializeHelper.SerializerSettings
            });
            // If initialization throws, ActiveDatabasePath keeps its previous value and
            // OnOfflineStoreInitialized is not called.
            await DataSyncClient.InitializeOfflineStoreAsync();
            ActiveDatabasePath = filepath;
            await OnOfflineStoreInitialized(info);
        }

        /// <summary>
        /// Closes the open project database; does nothing when none is open.
        /// </summary>
        public virtual void Close()
        {
            // Returns only when both are null; either one set means something is still open.
            if (ActiveDatabasePath == null && Store == null)
            {
                return;
            }

            Logger.Debug("Closing " + ActiveDatabasePath);
            // Store is read into a local first, so the store that was open is disposed after the
            // sync client is closed, whatever happens to the property meanwhile.
            var store = Store;
            CloseDataSyncClient();
            store?.Dispose();
            ActiveDatabasePath = null;
            // IsInitialized is cleared before Closed is raised, so handlers already see the
            // storage as closed.
            IsInitialized = false;
            RaiseClosed();
        }

        /// <summary>
        /// Inserts the record types (parents first), traits, record type traits and template data of
        /// <paramref name="template"/>.
        /// </summary>
        private async Task LoadTemplate(ProjectTemplate template)
        {
            Logger.Info("Loading template " + template.TemplateInfo?.Name);
            var forms = template.Forms ?? new List<RecordType>();
            var inserted = new HashSet<string>();
            // Each pass inserts the record types whose group and subsection parents are already
            // inserted, absent, or not in the template. For A with no parent, B with group parent
            // A and C with subsection parent B, pass one inserts A, pass two B and pass three C.
            while (inserted.Count < forms.Count)
            {
                var ready = forms.Where(f => !inserted.Contains(f.Id) &&
                                             (f.GroupParentId == null || inserted.Contains(f.GroupParentId) || forms.All(p => p.Id != f.GroupParentId)) &&
                                             (f.SubsectionParentId == null || inserted.Contains(f.SubsectionParentId) || forms.All(p => p.Id != f.SubsectionParentId)))
                    .ToList();
                // A pass that finds nothing while record types remain means they wait on each
                // other (A's parent is B and B's is A); throwing ends what would otherwise loop
                // forever.
                if (ready.Count == 0)
                {
                    throw new InvalidTemplateException("The record types of the template reference each other in a cycle");
                }

                foreach (var form in ready)
                {
                    await Insert(form);
                    inserted.Add(form.Id);
                }
            }

            // Traits follow the record types, and record type traits follow both, since each
            // record type trait names a record type and a trait.
            foreach (var trait in template.Traits ?? new List<Trait>())
            {
                await Insert(trait);
            }

            foreach (var recordTypeTrait in template.FormTraits ?? new List<RecordTypeTrait>())
            {
                await Insert(recordTypeTrait);
            }

            foreach (var templateData in template.TemplateData ?? new List<TemplateData>())
            {
                await Insert(templateData);
            }

            // Saved as a Project setting under "template_info"; InitializeProjectTemplateInfo
            // reads it back from there.
            await SaveSettingAsync("template_info", null, template.TemplateInfo, SettingType.Project);

            // The template's objects were read from JSON and hold ids only (no linked record types or
            // traits); the storage hands out its own objects built from the stored rows instead.
            foreach (GalsanexObject loaded in forms.Concat<GalsanexObject>(template.Traits ?? new List<Trait>())
                         .Concat(template.FormTraits ?? new List<RecordTypeTrait>()).Concat(template.TemplateData ?? new List<TemplateData>()))
            {
                StopTracking(loaded);
            }

            // Clears the cached record type trees, trait lists and relationships built before the
            // template's objects were stored.
            await SoftReopen();
        }

        /// <summary>
        /// Drops the cached record type trees, traits and relationships after many changes.
        /// </summary>
        protected Task SoftReopen()
        {
            // Only the caches are reset; the database file stays open.
            Cache.ResetFormTreeCache();
            Cache.ResetFormTraitsCache();
            Cache.ResetRelatedFormsCache();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Reads the template info setting and the project hierarchy into <see cref="ProjectTemplateInfo"/>.
        /// </summary>
        protected async Task InitializeProjectTemplateInfo()
        {
            // Cleared first, so during the reads below ProjectTemplateInfo is null rather than a
            // value built earlier.
            ProjectTemplateInfo = null;
            // With no saved template info, one is built from the storage info's name, icon (0 when
            // absent) and color.
            var templateInfo = await GetSetting<TemplateInfo>("template_info", null, SettingType.Project)
                               ?? new TemplateInfo(StorageInfo?.Name, StorageInfo?.Icon ?? 0, StorageInfo?.Color);
            var hierarchy = await StorageExtensions.GetProjectHierarchy(this);
            ProjectTemplateInfo = new ProjectTemplateInfo(templateInfo, hierarchy);
        }

        public Task<string[]> GetProjectHierarchy() => StorageExtensions.GetProjectHierarchy(this);

        public Task<IReadOnlyList<Record>> SearchRecords(RecordQuery queryData, CancellationToken? token = default) => this.Search(queryData, token);

        /// <summary>
        /// Gets the template data matching a query.
        /// </summary>
        public async Task<IReadOnlyCollection<TemplateData>> GetTemplateData(TemplateDataQuery query)
        {
            // Each non-null field of the query adds one condition and the conditions all apply
            // together; a query with every field null returns all template data.
            ITableQuery<TemplateDataEntity> tableQuery = TemplateDataTable.CreateQuery();
            if (query.RecordTypeId != null)
                tableQuery = tableQuery.Where(t => t.RecordTypeId == query.RecordTypeId);
            if (query.TraitId != null)
                tableQuery = tableQuery.Where(t => t.TraitId == query.TraitId);
            if (query.Index != null)
                tableQuery = tableQuery.Where(t => t.Index == query.Index);
            if (query.MetaDataContains != null)
                tableQuery = tableQuery.Where(t => t.MetaDataString.Contains(query.MetaDataContains));
            if (query.Type != null)
                tableQuery = tableQuery.Where(t => t.Type == (int)query.Type);
            if (query.ReservedName != null)
                tableQuery = tableQuery.Where(t => t.ReservedName == query.ReservedName);
            // Any non-null OrderBy sorts by LocalUpdated, newest first.
            if (query.OrderBy != null)
                tableQuery = tableQuery.OrderByDescending(t => t.LocalUpdated);
            // Take follows the ordering, so Limit 1 together with OrderBy yields the most recently
            // updated row.
            if (query.Limit != null)
                tableQuery = tableQuery.Take(query.Limit.Value);

            List<TemplateData> objList = [];
            await foreach (TemplateDataEntity entity in tableQuery.ToAsyncEnumerable())
                objList.Add(await Cache.GetOrCreate<TemplateData>(entity, this));

            return objList;
        }

        /// <summary>
        /// Every stored object of type <typeparamref name="T"/>.
        /// </summary>
        public async IAsyncEnumerable<T> FetchAll<T>() where T : GalsanexObject
        {
            // Each storage type maps to its table; Attachment, TraitData, LinkData, MetaData and
            // Undefined throw. As an async iterator, the method throws on the first MoveNextAsync,
            // not when it is called.
            IAsyncEnumerable<GalsanexEntityBase> entities = GalsanexDataTypeExtensions.GetDataType<T>() switch
            {
                GalsanexDataType.RecordType => RecordTypeTable.GetAsyncItems(),
                GalsanexDataType.Trait => TraitTable.GetAsyncItems(),
                GalsanexDataType.RecordTypeTrait => RecordTypeTraitTable.GetAsyncItems(),
                GalsanexDataType.TemplateData => TemplateDataTable.GetAsyncItems(),
                GalsanexDataType.Record => RecordTable.GetAsyncItems(),
                GalsanexDataType.Link => LinkTable.GetAsyncItems(),
                GalsanexDataType.Setting => SettingTable.GetAsyncItems(),
                GalsanexDataType.ProjectUser => UserTable.GetAsyncItems(),
                var other => throw new NotSupportedException($"Fetching all {other} is not supported")
            };

            await foreach (var entity in entities)
            {
                var item = await Cache.GetOrCreate<T>(entity, this);
                // Entities for which the cache produces no object are skipped, not yielded as
                // null.
                if (item != null)
                {
                    yield return item;
                }
            }
        }

        /// <summary>
        /// Inserts the object, or updates it when it is already stored.
        /// </summary>
        public async Task Upsert<T>(T data) where T : GalsanexObject
        {
            // Existing objects are updated and new ones inserted; an insert that fails is retried
            // as an update only when the object now exists, otherwise the insert's exception is
            // rethrown.
            if (await Exists(data.EntityType, data.Id))
            {
                await Update(data);
            }
            else
            {
                try
                {
                    await Insert(data);
                }
                catch (Exception)
                {
                    // Another save inserted it since the check: it is updated.
                    if (!await Exists(data.EntityType, data.Id))
                    {
                        throw;
                    }
                    await Update(data);
                }
            }
        }

        /// <summary>
        /// The traits of the project (in any record type or none) that match the query.
        /// </summary>
        private async Task<IReadOnlyCollection<Trait>> GetAllTraits(TraitQuery queryData)
        {
            var traits = new List<Trait>();
            await foreach (var trait in FetchAll<Trait>())
            {
                // Checked before each trait is tested, so Limit 0 returns nothing and a null
                // Limit, which never equals the count, sets no limit.
                if (traits.Count == queryData.Limit)
                    break;
                // The metadata test serializes MetaData to JSON and looks for the text in it, so
                // it can match a key as well as a value.
                if ((queryData.DataType == null || trait.DataType == queryData.DataType) &&
                    (queryData.ValueType == null || trait.ValueType == queryData.ValueType) &&
                    (queryData.RelatedRecordTypeId == null || trait.RelatedRecordTypeId == queryData.RelatedRecordTypeId) &&
                    (queryData.MetaDataContains == null || JsonConvert.SerializeObject(trait.MetaData).Contains(queryData.MetaDataContains)) &&
                    (queryData.TraitFilter == null || queryData.TraitFilter(trait)))
                    traits.Add(trait);
            }

            return traits;
        }

        /// <summary>
        /// The whole record type tree cache is reset, whatever the parent id.
        /// </summary>
        private void InvalidateFormTreeCache(string groupParentId) => Cache.ResetFormTreeCache();

        /// <summary>
        /// A trait that is not found gives null, which is not Link, so the answer is false.
        /// </summary>
        private async Task<bool> IsRelationshipTraitId(string traitId) => (await LookupAsync<Trait>(traitId))?.DataType == DataType.Link;

        /// <summary>
        /// Stores changed trait data through its record (looked up when not given); returns its entity.
        /// </summary>
        internal async Task<GalsanexEntityBase> UpdateTraitData(TraitDataBase traitData, Record record)
        {
            // Without a record, the one holding the trait data is looked up; if none holds it,
            // InvalidOperationException is thrown.
            record ??= await GetTraitDataRecord(traitData.Id) ?? throw new InvalidOperationException($"No record holds trait data {traitData.Id}");
            await Insert(traitData, record, this);
            return traitData.Entity;
        }

        private async Task<(T, Record)> GetTraitDataById<T>(string id) where T : class
        {
            // Gives (null, null) when no record holds the id, and (null, record) when the record's
            // trait data with that id is missing or not a T.
            var record = await GetTraitDataRecord(id);
            if (record == null)
            {
                return (null, null);
            }

            var traitData = (await record.FetchTraitData()).Values.FirstOrDefault(t => t.Id == id);
            return (traitData as T, record);
        }

        /// <summary>
        /// Tracks the loaded trait data of <paramref name="record"/> with it.
        /// </summary>
        private void EnsureRecordTraitDataCached(Record record)
        {
            // A record whose trait data was never loaded has a null CachedTraitData and nothing is
            // tracked.
            foreach (var traitData in record.CachedTraitData?.Values ?? Enumerable.Empty<TraitDataBase>())
            {
                if (!Cache.IsTracked(traitData))
                {
                    Cache.TrackDomainObject(traitData, record);
                }
            }
        }

        /// <summary>
        /// Brings the links of <paramref name="record"/> in line with its link trait data: new ones are
        /// inserted, changed ones replaced and gone ones deleted, or handed to the callbacks when given.
        /// </summary>
        private async Task UpdateLinks(Record record, Func<LinkEntity, Task> onInsert = null, Func<LinkEntity, Task> onUpdate = null, Func<LinkEntity, Task> onDelete = null)
        {
            // Wanted links are keyed by their generated id, and the index counts the targets of
            // each trait data, so targets [r1, r2] give ids from (trait, record, r1, 0) and
            // (trait, record, r2, 1).
            var wanted = new Dictionary<string, LinkEntity>();
            foreach (var (recordTypeTrait, traitData) in await record.FetchTraitData())
            {
                // Trait data other than links, and trait data marked deleted, yield no wanted
                // links, so their stored links count as gone below.
                if (traitData is not Model.TraitData.LinkTraitData link || traitData.Entity.Deleted)
                {
                    continue;
                }

                int index = 0;
                foreach (var target in link.TargetRecordIds)
                {
                    var id = Link.GenerateLinkId(recordTypeTrait.Id, record.Id, target, index);
                    wanted[id] = new LinkEntity(recordTypeTrait.Id, record.Id, target, index++) { Id = id };
                }
            }

            // All stored links whose RecordId is this record, keyed by id for the comparisons
            // below.
            var existing = (await LinkTable.Where(l => l.RecordId == record.Id).ToListAsync()).ToDictionary(l => l.Id);
            foreach (var gone in existing.Values.Where(l => !wanted.ContainsKey(l.Id)))
            {
                // A delete callback takes the place of both the table delete and the cache
                // removal.
                if (onDelete != null)
                {
                    await onDelete(gone);
                    continue;
                }

                await LinkTable.DeleteItemAsync(gone);
                Cache.TryRemove(gone.ToKey());
            }

            foreach (var link in wanted.Values)
            {
                if (!existing.TryGetValue(link.Id, out var stored))
                {
                    // With no callback, the null-conditional call gives null and the ?? falls back
                    // to the table insert; with a callback the table is not written here.
                    await (onInsert?.Invoke(link) ?? LinkTable.InsertItemAsync(link));
                }
                else if (stored != link)
                {
                    await (onUpdate?.Invoke(link) ?? LinkTable.ReplaceItemAsync(link));
                }
            }
        }

        /// <summary>
        /// These record type methods pass straight through to the form-named methods that do the
        /// work.
        /// </summary>
        public Task<IReadOnlyCollection<RecordType>> GetRootRecordTypes() => GetRootForms();

        public Task<IReadOnlyList<RecordType>> GetRecordTypes() => GetForms();

        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(RecordType recordType, bool recurse = false) => GetChildForms(recordType, recurse);

        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypes(string recordTypeId, bool recurse = false) => GetChildForms(recordTypeId, recurse);

        public Task<IReadOnlyCollection<RecordType>> GetLeafRecordTypes(RecordType recordType) => GetLeafForms(recordType);

        public Task<IReadOnlyCollection<RecordType>> GetChildRecordTypesWithRelationship(RecordType recordType, RecordType relatedRecordType) => GetChildFormsWithRelationship(recordType, relatedRecordType);

        public Task<IReadOnlyCollection<RecordType>> GetRelatedRecordTypes(RecordType recordType) => GetRelatedForms(recordType);

        /// <inheritdoc />
        public async Task<IReadOnlyCollection<TraitDataBase>> GetTraitDatas(RecordTypeTrait recordTypeTrait)
        {
            var traitDatas = new List<TraitDataBase>();
            // Every record of the record type is read and its trait data fetched, so the cost
            // grows with the number of records; records without a value for the trait add nothing.
            await foreach (var entity in RecordTable.Where(r => r.RecordTypeId == recordTypeTrait.RecordTypeId).ToAsyncEnumerable())
            {
                var record = await Cache.GetOrCreate<Record>(entity, this);
                traitDatas.AddRange((await record.FetchTraitData()).Where(t => t.Key.Id == recordTypeTrait.Id && t.Value != null).Select(t => t.Value));
            }

            return traitDatas;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyCollection<Record>> GetChildRecords(Record record, bool recurse = false)
        {
            var children = new List<Record>();
            // The start record is marked seen, so a link back to it is never returned; every child
            // is added once, even when several parents or a cycle link to it. With recurse, A→B,
            // B→C, C→A gives B then C.
            var seen = new HashSet<string> { record.Id };
            var parents = new Queue<string>(new[] { record.Id });
            while (parents.Count > 0)
            {
                var parentId = parents.Dequeue();
                await foreach (var link in LinkTable.Where(l => l.RecordId == parentId).ToAsyncEnumerable())
                {
                    // A target that cannot be looked up is skipped, but stays marked as seen.
                    var child = seen.Add(link.TargetRecordId) ? await LookupAsync<Record>(link.TargetRecordId) : null;
                    if (child == null)
                        continue;
                    children.Add(child);
                    if (recurse)
                        parents.Enqueue(child.Id);
                }
            }

            return children;
        }

        /// <summary>
        /// The records of <paramref name="recordType"/>.
        /// </summary>
        public async IAsyncEnumerable<Record> GetRecords(RecordType recordType)
        {
            await foreach (var entity in RecordTable.Where(r => r.RecordTypeId == recordType.Id).ToAsyncEnumerable())
            {
                var record = await Cache.GetOrCreate(entity, this);
                if (record != null)
                {
                    yield return record;
                }
            }
        }

        /// <summary>
        /// The number of stored objects of type <typeparamref name="T"/>.
        /// </summary>
        public Task<long> GetLocalCount<T>() where T : GalsanexData => GetLocalCount(GalsanexDataTypeExtensions.GetDataType<T>().ToTableName());

        /// <summary>
        /// The setting stored under the keys; with no type, the first with the keys.
        /// </summary>
        public Task<Setting> GetSetting(string primaryKey, string secondaryKey, SettingType? type) => FindSetting(primaryKey, secondaryKey, type);

        /// <summary>
        /// The number of rows of a table of the local store.
        /// </summary>
        public async Task<long> GetLocalCount(string tableName)
        {
            var result = await ExecuteQueryAsync(tableName, $"SELECT COUNT(*) AS [count] FROM [{tableName}]");
            // A result with no row gives 0.
            return result.FirstOrDefault()?.Value<long>("count") ?? 0;
        }

        public async Task SaveSettingAsync<T>(string primaryKey, string secondaryKey, T value, SettingType type = SettingType.Project)
        {
            // The setting carries the current user's id, and Upsert replaces one already stored
            // under the same id.
            await Upsert(new Setting(primaryKey, secondaryKey, value, CurrentUser?.Id, type));
        }

        public async Task<T> GetSetting<T>(string key, string secondaryKey = null, SettingType? type = null)
        {
            var setting = await FindSetting(key, secondaryKey, type);
            // A missing setting gives default(T): 0 for an int, null for a reference type.
            return setting == null ? default : setting.GetValue<T>();
        }

        public async Task DeleteSetting(string primaryKey, string secondaryKey = null, SettingType type = SettingType.Project)
        {
            // Deleting a setting that does not exist does nothing.
            var setting = await FindSetting(primaryKey, secondaryKey, type);
            if (setting != null)
            {
                await Delete(setting);
            }
        }

        /// <summary>
        /// The settings stored under <paramref name="key"/>, whatever their secondary key and type.
        /// </summary>
        public async Task<IReadOnlyCollection<Setting>> GetSettings(string key)
        {
            var settings = new List<Setting>();
            await foreach (var entity in SettingTable.Where(s => s.Key == key).ToAsyncEnumerable())
            {
                settings.Add(await Cache.GetOrCreate<Setting>(entity, this));
            }

            return settings;
        }

        private async Task<Setting> FindSetting(string key, string secondaryKey, SettingType? type)
        {
            // With a type, the setting is found by the id built from key, secondary key, type and
            // the current user's id; without one, the first row with the key and secondary key is
            // used, of any type or user.
            if (type != null)
            {
                return await LookupAsync<Setting>(SettingEntity.CreateId(key, secondaryKey, (int)type.Value, CurrentUser?.Id));
            }

            // Take(1) has no ordering, so when several rows share the keys, which one is returned
            // is not fixed.
            var entity = (await SettingTable.Where(s => s.Key == key && s.SecondaryKey == secondaryKey).Take(1).ToListAsync()).FirstOrDefault();
            return entity == null ? null : await Cache.GetOrCreate<Setting>(entity, this);
        }
    }
}
