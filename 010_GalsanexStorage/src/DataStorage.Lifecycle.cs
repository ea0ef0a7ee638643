using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;
using Exception = System.Exception;
using StorageException = Galsanex.Storage.Exceptions.StorageException;

namespace Galsanex.Storage
{
    /// <summary>
    /// Manages all data objects (records, forms, etc.) for accessing remote Galsanex storage endpoints via local SQLite storage.
    /// Add methods from the specific data storage entity you want to work with (e.g. <see cref="DataStorage.Record" />) via
    /// "using static".
    /// </summary>
    /// <remarks>
    /// Don't forget to call <see cref="BatchUpsert{T}"/> or <see cref="Upsert"/> (or <see cref="Insert"/> to save data to local storage.
    /// For cloud updates call <see cref="ExecutePendingOperationsAsync(System.Threading.CancellationToken)"/>.
    /// </remarks>
    public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {
        public async Task<IEnumerable<(T value, string secondaryKey)>> GetSettings<T>(string key)
        {
            IReadOnlyCollection<Setting> settings = await GetSettings(key);

            // Settings whose value cannot be read as T come back as null and are dropped here. The
            // result can therefore hold fewer items than the stored settings for the key.
            return settings.Select(s => (s.GetValue<T>(), s.SecondaryKey)).Where(s => s.Item1 != null)
                .Select(s => (s.Item1, s.Item2));
        }

        /// <summary>
        /// This is null while no database is open, even if StorageInfo is still set from an earlier
        /// session.
        /// </summary>
        public string ActiveDatabaseName => ActiveDatabasePath == null ? null : StorageInfo?.Name;

        public virtual async Task StartBulkOperation()
        {
            // Only the call that raises the count from zero to one raises BulkOperationStarted, so
            // nested bulk operations share one preparation. The increment is atomic, so two
            // threads starting together cannot both see one.
            if (Interlocked.Increment(ref _sessions) == 1)
            {
                var args = new SimpleAsyncEventArgs();

                BulkOperationStarted?.Invoke(this, args);
                // Handlers report async work through HandlingTask. Awaiting it here means the
                // caller does not continue until the preparation has finished.
                if (args.HandlingTask != null) await args.HandlingTask;
            }
        }

        public virtual async Task CompleteBulkOperation()
        {
            // This mirrors StartBulkOperation. Only the call that brings the count back to zero
            // raises BulkOperationCompleted, so inner completions of nested bulk operations do
            // nothing.
            int value = Interlocked.Decrement(ref _sessions);

            if (value == 0)
            {
                var args = new SimpleAsyncEventArgs();

                BulkOperationCompleted?.Invoke(this, args);
                if (args.HandlingTask != null) await args.HandlingTask;
            }
            else if ((value) < 0)
            {
                // An unmatched completion would otherwise leave the counter negative, and the next
                // StartBulkOperation would not see the zero-to-one step and would never raise
                // BulkOperationStarted. Resetting to zero before throwing keeps later
                // start/complete pairs working.
                _sessions = 0;
                throw new InvalidOperationException("Bulk operation must be started before it can be completed");
            }
        }

        /// <summary>
        /// Raised when <see cref="StartBulkOperation"/> is called and the number of started bulk operations was
        /// previously zero.
        /// </summary>
        /// <remarks>
        /// Custom storage providers should handle this event to prepare the downstream data sources to
        /// receive bulk commands. When complete, indicate the operation has been handled.
        /// </remarks>
        public event EventHandler<SimpleAsyncEventArgs> BulkOperationStarted;

        /// <summary>
        /// Raised when <see cref="CompleteBulkOperation"/> is called and the number of started bulk operations
        /// drops to zero.
        /// </summary>
        /// <remarks>
        /// Custom storage providers should handle this event to flush any pending updates and restore
        /// the storage to its non-bulk upsert configuration. When complete, indicate the operation has been handled.
        /// </remarks>
        public event EventHandler<SimpleAsyncEventArgs> BulkOperationCompleted;

        /// <summary>
        /// Returns true if there is at least one call to <see cref="StartBulkOperation"/> without a corresponding
        /// number of calls to <see cref="CompleteBulkOperation"/>.
        /// </summary>
        public bool IsBulkOperationStarted => _sessions > 0;

        /// <summary>
        /// Copies all form, form templates, and relevant data to build a new project (e.g. for seed data in test cases).
        /// </summary>
        /// <param name="cancellationToken">A cancellation token</param>
        /// <returns><see cref="ProjectTemplate"/> based on configured data in the instance.</returns>
        public async Task<ProjectTemplate> ExportTemplate(CancellationToken? cancellationToken = null)
        {
            Logger.Debug("Exporting template from " + ActiveDatabaseName);

            var forms = await this.FetchAll<RecordType>().ToListAsync();
            // Cancellation is only checked between the fetches. A fetch already running is not cut
            // short.
            cancellationToken?.ThrowIfCancellationRequested();

            var traits = await this.FetchAll<Trait>().ToListAsync();
            cancellationToken?.ThrowIfCancellationRequested();

            var formTraits = await this.FetchAll<RecordTypeTrait>().ToListAsync();
            cancellationToken?.ThrowIfCancellationRequested();

            var templateData = await this.FetchAll<TemplateData>().ToListAsync();
            cancellationToken?.ThrowIfCancellationRequested();

            // Sequence number template data is left out of the export. A project built from this
            // template does not take over the counters of this one.
            templateData = templateData.Where(f => f.DataType != TemplateDataType.SequenceNumber).ToList();

            // When no template info was saved, a placeholder is built from the database name with
            // zero and an empty string.
            TemplateInfo templateInfo = await this.GetSetting<TemplateInfo>("template_info", null, SettingType.Project)
                                   ?? new TemplateInfo(ActiveDatabaseName, 0, string.Empty);
            return new ProjectTemplate(templateInfo, forms, traits, formTraits) { TemplateData = templateData, Srid = ProjectSrid };
        }

        /// <summary>
        /// Executes a sql query.  Note that errors here are limited to the main driver, so you should be conservative in
        /// properly formatting your queries (or use can use the helpers).  Values prefixed with "@" or ":" will be replaced
        /// with values from the parameters dictionary.
        /// </summary>
        /// <param name="tableName">The table being queried.  This is necessary for serializing objects to a common type.</param>
        /// <param name="sql">The sql statement to execute</param>
        /// <param name="parameters">The parameters to apply to the query</param>
        /// <returns>The results from the query, either the object or an empty result (if nothing found)</returns>
        public async Task<IList<JObject>> ExecuteQueryAsync(string tableName, string sql,
            IDictionary<string, object> parameters = null)
        {
            if (Store == null)
            {
                throw new InvalidOperationException("Storage must be opened before executing queries");
            }

            return await Store.ExecuteQueryAsync(tableName, sql, parameters, default);
        }

        /// <summary>
        /// Executes a query directly on the underlying store, without any parsing.  Note that errors here are
        /// limited to the main driver, so you should be conservative in properly formatting your queries
        /// (or use can use the helpers).  Values prefixed with "@" or ":" will be replaced with values from the
        /// parameters dictionary.
        /// </summary>
        /// <param name="sql">The sql statement to execute</param>
        /// <param name="parameters">The parameters to apply to the query</param>
        public void ExecuteNonQuery(string sql, Dictionary<string, object> parameters = null)
        {
            if (Store == null)
            {
                throw new InvalidOperationException("Storage must be opened before executing queries");
            }
            
            Store.ExecuteNonQuery(sql, parameters);
        }

        /// <summary>
        /// Set the template associated to the current storage.
        /// </summary>
        /// <param name="info">The newly associated project template info</param>
        public async Task SaveProjectTemplateInfo(ProjectTemplateInfo info)
        {
            // This compares with ==, so a matching instance skips the write and the stored setting
            // and cached value stay as they are.
            if (ProjectTemplateInfo == info)
            {
                Logger.Debug("Project info already matched what was saved");
                return;
            }

            Logger.Info("Replacing template info");
            await SaveSettingAsync<TemplateInfo>("template_info", null, info.TemplateInfo, SettingType.Project);

            // The cached value is only replaced after the setting has been saved. If the save
            // throws, the old info is kept.
            ProjectTemplateInfo = info;
        }

        /// <summary>
        /// Deletes the attachment with the supplied <paramref name="id"/>.
        /// </summary>
        /// <param name="id">The attachment identifier</param>
        public Task DeleteAttachment(string id) => AttachmentSqlHelper.Delete(this, id);

        /// <summary>
        /// Tried to load from the active storage the <see cref="TraitData"/> <paramref name="traitDataId"/>.
        /// </summary>
        /// <param name="traitDataId">The trait data identifier.</param>
        /// <returns>The record,</returns>
        /// <remarks>This can potentially be an expensive query</remarks>
        public async Task<Record> GetTraitDataRecord(string traitDataId)
        {
            // TD's can be difficult to lookup.  Ideally we keep a track of which records have which TD's.  But in the case
            // where we didn't, like we didn't insert the TD in this way, this method would taken quite a bit longer.
            string recordId = Cache.TryGetRecordIdFromTraitDataId(traitDataId);

            if (recordId != null)
            {
                return await LookupAsync<Record>(recordId);
            }

            Logger.Debug("Manual query required to find record associated with TraitData " + traitDataId);

            ITableQuery<RecordEntity> q = RecordTable.CreateQuery();

            // This is a substring match on the serialized JSON. It returns the first record whose
            // JSON contains the id text, which need not be an exact trait data match.
            IAsyncEnumerable<RecordEntity> r = q.Where(r => r.TraitDataJson.Contains(traitDataId)).Take(1).ToAsyncEnumerable();

            // Going through the cache returns the tracked instance when there is one, so callers
            // share one object per record.
            return await r.Select(async (RecordEntity item, CancellationToken _) => await Cache.GetOrCreate<Record>(item, this)).FirstOrDefaultAsync();
        }

        /// <summary>
        /// Checks if there is an attachment with the supplied <paramref name="attachmentId"/>.
        /// </summary>
        /// <param name="attachmentId">The attachment data identifier.</param>
        /// <returns><c>true</c> if local storage has the attachment, <c>false</c> otherwise</returns>
        public async Task<bool> HasAttachment(string attachmentId) => await Exists(GalsanexDataType.Attachment, attachmentId);

        /// <summary>
        /// When this storage is not read only this method will delete the attachments for the record.  When this
        /// storage is read only this method will remove the attachment before purging.
        /// </summary>
        /// <param name="record">The record we wish to delete the local attachments for</param>
        public async Task DeleteLocalAttachments(Record record)
        {
            Logger.Debug("Deleting local attachments belonging to record " + record.Id);

            await AttachmentSqlHelper.DeleteAttachmentsForRecordId(record.Id, this);
        }

        /// <inheritdoc />
        public virtual void Dispose()
        {
            Close();
        }

        /// <summary>
        /// Attempts to batch upserts when possible.  E.g. All items different than forms and form templates are batched
        /// upserted when possible.
        /// </summary>
        /// <param name="dataobjects">the data to persist (or alter and persist).</param>
        /// <param name="updateOperationQueue">When <c>true</c> the operation queue is updated, otherwise any cloud
        /// updates must be done by calling <see cref="DataStorage.ExecutePendingOperationsAsync"/> explicitly.
        /// Non-forced upserts are subject to success with sync errors flagged with "retryOrganically".</param>
        /// <param name="reinitializeOperationQueue">When true the operation queue is reinitialized after pending cloud updates are done.</param>
        public virtual async Task BatchUpsert<T>(IEnumerable<T> dataobjects,
            bool updateOperationQueue, bool? reinitializeOperationQueue = default)
            where T : GalsanexObject
        {
            var items = dataobjects.ToList();
            var serializer = JsonSerializer.Create(JsonSerializeHelper.SerializerSettings);
            foreach (var group in items.GroupBy(d => d.EntityType))
            {
                string tableName = group.Key.ToTableName();
                await Store.UpsertAsync(tableName, group.Select(d => JObject.FromObject(d.ToEntity(CurrentUser?.Id, ChangeType.Update), serializer)), true);
                foreach (var data in group)
                {
                    Cache.TrackDomainObject(data, this);
                }

                if (updateOperationQueue)
                {
                    await this.BatchUpsertOperations(tableName, group.ToList());
                }
            }

            await OnRecordBatchUpsert(items);
        }

        /// <summary>
        /// Makes sure the record types and trait data of the batched records are cached and upserts the links
        /// of every record whose record type has link traits.
        /// </summary>
        /// <param name="dataObjects">The batched data objects</param>
        private async Task OnRecordBatchUpsert<T>(IEnumerable<T> dataObjects) where T : GalsanexObject
        {
            var upserts = new List<Link>();
            // This caches, per record type id, whether that type has link traits. Each type's
            // traits are then looked up once per batch and not once per record.
            var recordTypeSupportsLinks = new Dictionary<string, bool>();

            async Task AddUpsert(LinkEntity entity)
            {
                upserts.Add(await Cache.GetOrCreate<Link>(entity, this));
            }

            foreach (Record r in dataObjects.OfType<Record>())
            {
                // An inactive record type is reloaded from storage and tracked again before its
                // traits are read below.
                if (!r.RecordType.IsActive)
                {
                    RecordType recordType = await LookupAsync<RecordType>(r.RecordTypeId);
                    r.RecordType.Update(recordType.ToEntity(), this);
                    Cache.TrackDomainObject(r.RecordType, this);
                }

                // This has to happen for every record, including those skipped below because their
                // record type has no link traits.
                EnsureRecordTraitDataCached(r);

                if (recordTypeSupportsLinks.TryGetValue(r.RecordTypeId, out bool supportsLinks))
                {
                    if (!supportsLinks)
                    {
                        continue;
                    }
                }
                else
                {
                    IReadOnlyCollection<RecordTypeTrait> recordTypeTraits = await GetRecordTypeTraits(r.RecordType);
                    recordTypeSupportsLinks[r.RecordTypeId] = recordTypeTraits.Any(t => t.Trait.DataType == DataType.Link);

                    if (!recordTypeSupportsLinks[r.RecordTypeId])
                    {
                        continue;
                    }
                }

                // The same callback is passed for both link callbacks, so every link handed to
                // either one is gathered into a single upsert list.
                await UpdateLinks(r, AddUpsert, AddUpsert, null);
            }

            if (upserts.Count > 0)
            {
                // This recursive call carries Link items, not Records, so OnRecordBatchUpsert
                // finds no records in it and it does not recurse again.
                await BatchUpsert(upserts, true);
            }
        }

        /// <summary>
        /// Inserts the trait data in to a given record specified by <paramref name="recordId"/>
        /// </summary>
        /// <param name="traitData">The trait data to insert</param>
        /// <param name="recordId">The record id (must not be null)</param>
        /// <returns><c>true</c> if the record could be found and has the trait data supplied upserted, <c>false</c> otherwise</returns>
        public async Task<bool> Insert(TraitDataBase traitData, string recordId)
        {
            // A null result is reported as false with a warning and is not thrown.
            Record record = await LookupAsync<Record>(recordId);

            if (record == null)
            {
                Logger.Warn($"Failed to find record id {recordId} to insert {traitData.DataType} trait data {traitData.Id}");

                return false;
            }

            await Insert(traitData, record);

            return true;
        }

        /// <summary>
        /// Opens a database at the specified file path.
        /// </summary>
        /// <param name="info">The local store info</param>
        /// <param name="currentUser">The current user</param>
        /// <returns>Task</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="info"/>.<see cref="LocalStorageInfo.Filepath"/>
        /// is null or empty</exception>
        /// <exception cref="InvalidOperationException">When <paramref name="currentUser"/> does not match the user of
        /// <paramref name="info"/>, or when another database is open and must be closed through <see cref="Close()"/>
        /// before a new database can be opened.  A duplicate call for the database already open is ignored.
        /// </exception>
        public virtual async Task Open(LocalStorageInfo info, IProjectUser currentUser)
        {
            try
            {
                await SetupDatabase(false, info, currentUser);
            }
            catch (JsonSerializationException e)
            {
                Logger.Error("Working around bug SPIDER-613", e);
                // The cleanup opens its own connection to the file, so it must run while this
                // instance has no database open.
                await ClearNonJsonProjectErrors(info.Filepath);
                
                await SetupDatabase(false, info, currentUser);
            }
        }

        /// <summary>
        /// Clears all non-JSON error objects from the project being edited.
        /// </summary>
        /// <param name="filepath">The project filepath</param>
        /// <remarks>This should only be done when the project is not open (as a precondition on the application)</remarks>
        public static async Task ClearNonJsonProjectErrors(string filepath)
        {
            var connection = new SQLiteAsyncConnection(filepath, SQLiteOpenFlags.ReadWrite, true);

            try
            {
                // Rows whose rawResult does not start with '{' are treated as non-JSON and
                // removed.
                await connection.ExecuteAsync("DELETE FROM __errors WHERE rawResult NOT LIKE '{%'");
            }
            finally
            {
                // The connection is closed even if the delete throws, so the file is not left
                // locked.
                await connection.CloseAsync();
            }
        }

        /// <summary>
        /// Creates a new database at the specified local store <paramref name="info"/>' file location.
        /// </summary>
        /// <param name="info">The local store info</param>
        /// <param name="currentUser">The current user</param>
        /// <param name="template">A default project template to build local data from.</param>
        /// <param name="isEmpty">When true a new local storage file is created, with no well known metadata structure</param>
        /// <returns>Task</returns>
        /// <exception cref="ArgumentNullException">When <paramref name="info"/>.<see cref="LocalStorageInfo.Filepath"/>
        /// is null or empty</exception>
        /// <exception cref="InvalidOperationException">When <paramref name="currentUser"/>.Id
        /// does not equal <paramref name="info"/>.<see cref="ProjectStorageInfo.UserId"/>, or when another database
        /// is open and must be closed through <see cref="Close()"/> before a new database can be opened.
        /// A duplicate call for the database already open is ignored.</exception>
        public virtual async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template = null, bool isEmpty = false)
        {
            await SetupDatabase(true, info, currentUser, template, isEmpty);
        }

        private async Task SetupDatabase(bool isCreating, LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate template = null, bool isEmpty = false)
        {
            if (string.IsNullOrWhiteSpace(info.Filepath))
            {
                throw new ArgumentNullException(nameof(info.Filepath));
            }

            if (currentUser.Id != info.UserId)
            {
                throw new InvalidOperationException("Project user must match the UserId of the storage info");
            }

            // CurrentUser is set before the check for an already open database. A rejected or
            // repeated open still replaces the current user.
            CurrentUser = currentUser;

            string filepath = info.Filepath;

            Logger.Debug("Opening " + filepath);

            if (ActiveDatabasePath != null)
            {
                // Opening the same path again returns without re-initializing and without raising
                // Initialized.
                if (ActiveDatabasePath == filepath)
                {
                    return;
                }

                throw new InvalidOperationException("Existing connection to " + Path.GetFileName(ActiveDatabasePath) + " must be closed before opening " + Path.GetFileName(filepath));
            }

            StorageInfo = info;

            await SetupOfflineStore(isCreating, info);
            
            // An empty store gets only the offline tables. It gets no user, project id or template
            // info.
            if (!isEmpty)
            {
                await InsertCurrentUserIfNecessary();

                await InsertCloudProjectIdIfNecessary();

                if (template != null)
                {
                    await LoadTemplate(template);
                    // The store is reopened after the template is loaded, before the template info
                    // is read from the new data.
                    await SoftReopen();
                }

                await InitializeProjectTemplateInfo();
            }

            // IsInitialized is set before Initialized is raised, so handlers already see the store
            // as ready.
            IsInitialized = true;

            Logger.Debug("Initialized " + ActiveDatabasePath);

            RaiseInitialized();
        }

        /// <summary>
        /// Overrides the default opening behavior given the <see cref="LocalStorageInfo"/> supplied at the
        /// initializer (e.g. for a read-only or background synchronize).
        /// </summary>
        /// <param name="localStorageInfo">Local storage cache</param>
        protected virtual Task OnOfflineStoreInitialized(LocalStorageInfo localStorageInfo) => Task.CompletedTask;

        /// <summary>
        /// Guarantees referential integrity between the user associated with local storage and the project data.
        /// </summary>
        private async Task InsertCurrentUserIfNecessary()
        {
            if (StorageInfo?.IsReadonly ?? false)
            {
                // There is no need to insert a user into a read only database, and the sync will remove it any way.
                return;
            }

            if (!string.IsNullOrEmpty(CurrentUser?.Id))
            {
                var user = await UserTable.GetItemAsync(CurrentUser.Id);

                if (user == null)
                {
                    // A reader missing from the user table is promoted to owner and inserted as
                    // owner.
                    if (CurrentUser.Role == Role.Read)
                    {
                        // For internal use only (for early test cases), do not try to insert a reader at this point
                        Logger.Warn("Local project will auto insert user as owner");
                        CurrentUser = new ProjectUserEntity(CurrentUser.Id, CurrentUser.Name, CurrentUser.Email, Role.Owner.ToString());
                    }

                    Logger.Info("Current user " + CurrentUser.Id + " must be inserted into the table");

                    var u = CurrentUser as ProjectUserEntity ?? new ProjectUserEntity(CurrentUser.Id,
                                CurrentUser.Name, CurrentUser.Email, CurrentUser.Role.ToString());

                    await UserTable.InsertItemAsync(u);
                }
                else
                {
                    // When the stored user differs, the stored one wins and replaces the supplied
                    // user. A role mismatch is only logged, and is not logged when the supplied
                    // user is a reader.
                    if (!user.Equals(CurrentUser))
                    {
                        Logger.Debug("Updating current user based on the one stored in the database");

                        if (CurrentUser.Role != Role.Read && CurrentUser.Role.ToString() != user.Role)
                        {
                            Logger.Error($"Roles don't match between project user ({user.Role}) and supplied user {CurrentUser.Role}");
                        }

                        CurrentUser = user;
                    }
                }
            }
        }

        /// <summary>
        /// Guarantees that any storage information that includes a cloud project id is written to the cloud when the database
        /// is first created.
        /// </summary>
        private async Task InsertCloudProjectIdIfNecessary()
        {
            if (StorageInfo?.IsReadonly ?? false)
            {
                // There is no need to insert a projid into a readonly database, the info does that.
                return;
            }
            
            string projectId = StorageInfo?.ProjectId;

            // This runs on every open, not only on creation, and rewrites the local project
            // setting whenever a project id is present.
            if (StorageInfo != null && !string.IsNullOrEmpty(projectId))
            {
                await UpdateProjectId(projectId);
            }
        }

        /// <summary>
        /// Sets the project id of the database.
        /// </summary>
        /// <param name="projectId">The project id</param>
        internal async Task UpdateProjectId(string projectId)
        {
            await SaveSettingAsync("cloud_project_id", null, projectId, SettingType.LocalProject);
        }

        /// <summary>
        /// Attempts to load an object from memory.  Attachments, Records, and TraitData are returned as singletons and removed
        /// when <see cref="IGalsanexData.Delete"/> is called.
        /// </summary>
        /// <param name="id">The entity id</param>
        /// <typeparam name="T">A class that implements <see cref="IGalsanexData"/> and has a <see cref="GalsanexDataType"/> value in storage.</typeparam>
        /// <returns>The singleton instance of the data model object, or null</returns>
        public T TryGetFromCache<T>(string id) where T : class, IGalsanexData => TryGetFromCache<T>(GalsanexDataTypeExtensions.GetDataType<T>(), id);

        /// <summary>
        /// Attempts to load an object from memory.  Attachments, Records, and TraitData are returned as singletons and removed
        /// when <see cref="IGalsanexData.Delete"/> is called.
        /// </summary>
        /// <param name="entityType">The type of entity suspected to be in cache</param>
        /// <param name="id">The entity id</param>
        /// <returns>The singleton instance of the data model object, or null</returns>
        public T TryGetFromCache<T>(GalsanexDataType entityType, string id) where T : class
        {
            return Cache.TryGetCacheObject<T>(entityType, id);
        }

        public bool IsTracked(GalsanexObject galsanexObject)
        {
            return Cache.IsTracked(galsanexObject);
        }

        protected internal async Task<bool> HasId(string tableName, string id, string idColumn = "id")
        {
            var parameters = new Dictionary<string, object> { { "@id", id } };
            // The __operations table is queried under the user table's name. The table name given
            // to ExecuteQueryAsync is used to shape the results, while the SQL still reads from
            // __operations.
            var response = await Store.ExecuteQueryAsync(tableName == "__operations" ? "galsanex_user" : tableName, $"select exists(select 1 from {tableName} where {idColumn}=@id) as 'exists'", parameters, default);

            // The exists subquery always yields one row, so indexing the first row is valid. A
            // null value counts as false.
            return response[0].GetValue("exists")?.Value<bool>() ?? default;
        }

        /// <summary>
        /// Checks whether <typeparamref name="T"/> entity exists
        /// </summary>
        /// <param name="id">The entity id</param>
        /// <typeparam name="T">The entity type</typeparam>
        /// <returns>Whether the entity exists or not</returns>
        public Task<bool> Exists<T>(string id) where T : GalsanexObject => Exists(GalsanexDataTypeExtensions.GetDataType<T>(), id);


        /// <summary>
        /// Checks whether an entity exists
        /// </summary>
        /// <param name="dataType">The entity type</param>
        /// <param name="id">The entity id</param>
        /// <returns>Whether the entity exists or not</returns>
        /// <exception cref="NotSupportedException">When the query for the data type and identifier is not supported</exception>
        /// <exception cref="ArgumentOutOfRangeException">When the data type is unknown</exception>
        public async Task<bool> Exists(GalsanexDataType dataType, string id)
        {
            switch (dataType)
            {
                case GalsanexDataType.Undefined:
                    return false;
                case GalsanexDataType.ProjectUser:
                    return await HasId("galsanex_user", id);
                case GalsanexDataType.RecordType:
                    return await HasId("galsanex_record_type", id);
                case GalsanexDataType.Trait:
                    return await HasId("galsanex_trait", id);
                case GalsanexDataType.RecordTypeTrait:
                    return await HasId("galsanex_record_type_trait", id);
                case GalsanexDataType.TemplateData:
                    return await HasId("galsanex_template_data", id);
                case GalsanexDataType.Record:
                    return await HasId("galsanex_record", id);
                case GalsanexDataType.Link:
                    return await HasId("galsanex_link", id);
                case GalsanexDataType.Setting:
                    return await HasId("galsanex_setting", id);
                case GalsanexDataType.Attachment:
                    return await HasId("galsanex_attachment", id);
                case GalsanexDataType.TraitData:
                    // Trait data has no table of its own, so this is a text search of the records'
                    // JSON. Take is applied before Where, so only one record is looked at.
                    var count = await RecordTable.Take(1).Where(t => t.TraitDataJson.Contains(id)).LongCountAsync();
                    return count > 0;
                case GalsanexDataType.MetaData:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException(nameof(dataType), dataType, null);
            }
        }

        public void SwitchForeignKeys(bool turnOn)
        {
            string sql = $"PRAGMA foreign_keys = {(turnOn ? "ON" : "OFF")}";
            Logger.Debug(sql);
            Store.ExecuteNonQuery(sql);
        }

        protected virtual void RaiseInitialized()
        {
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void RaiseClosed()
        {
            Closed?.Invoke(this, EventArgs.Empty);
        }

        protected virtual async Task RaiseDataUpdated(IGalsanexData e)
        {
            var args = new DataObjectChangedEventArgs(e, ChangeType.Update);

            DataUpdated?.Invoke(this, args);
            // Each event waits for its handlers' HandlingTask before DataChanged is raised.
            // Handlers of the specific event therefore run before the general one.
            if (args.HandlingTask != null) await args.HandlingTask;

            await RaiseDataChanged(args);
        }

        protected virtual async Task RaiseDataInserted(IGalsanexData e)
        {
            var args = new DataObjectChangedEventArgs(e, ChangeType.Insert);

            DataInserted?.Invoke(this, args);
            if (args.HandlingTask != null) await args.HandlingTask;

            await RaiseDataChanged(args);
        }

        protected virtual async Task RaiseDataDeleted(IGalsanexData e)
        {
            var args = new DataObjectChangedEventArgs(e, ChangeType.Delete);

            DataDeleted?.Invoke(this, args);
            if (args.HandlingTask != null) await args.HandlingTask;

            await RaiseDataChanged(args);
        }

        protected virtual async Task RaiseDataChanged(DataObjectChangedEventArgs e)
        {
            DataChanged?.Invoke(this, e);
            if (e.HandlingTask != null) await e.HandlingTask;
        }

        bool ICachedDataStorage.StopTracking(GalsanexObject galsanexObject) => StopTracking(galsanexObject);

        bool ICachedDataStorage.StopTracking(GalsanexDataType type, string id, bool dispose) => StopTracking(type, id, dispose);

        internal bool StopTracking(GalsanexObject galsanexEntity)
        {
            // Removal is tied to this instance and does not dispose it, so a different object
            // tracked under the same key is not affected.
            return Cache.TryRemove((galsanexEntity.EntityType, galsanexEntity.Id), galsanexEntity, false);
        }

        internal bool StopTracking(GalsanexDataType type, string id, bool dispose = true)
        {
            // Removal by key alone disposes the cached object by default.
            return Cache.TryRemove((type, id), null, dispose);
        }

        protected async Task UserWasUpdated()
        {
            if (CurrentUser != null)
            {
                var user = await UserTable.GetItemAsync(CurrentUser.Id);

                // The user is reloaded after a sync. If the sync removed the row, CurrentUser
                // becomes whatever the lookup returns.
                CurrentUser = user;

                Logger.Debug("Current user was updated after sync");
            }
        }

        private static void DefineTables(AbstractOfflineStore store)
        {
            store.DefineTable<ProjectUserEntity>();
            store.DefineTable<RecordTypeEntity>();
            store.DefineTable<TraitEntity>();
            store.DefineTable<RecordTypeTraitEntity>();
            store.DefineTable<TemplateDataEntity>();
            store.DefineTable<RecordEntity>();
            store.DefineTable<LinkEntity>();
            store.DefineTable<AttachmentEntity>();
            store.DefineTable<SettingEntity>();
        }

        /// <summary>
        /// Locally removes a trait data and performs the upsert for the record the trait data was a member of.
        /// </summary>
        /// <param name="traitData">The trait data object that was removed.</param>
        /// <remarks>
        /// This will expensive.  Trait data objects are unique, but the cache isn't pushed as far as the TD's for
        /// all storage unless record is asked for in some way (e.g. the property is looked up, filtered, or necessary
        /// to upsert) which would suggest the developer has done something explicitly in the hooks.
        ///
        /// For example, this might very well be called when the client uses a query result for a record and removes
        /// the TD from the table (not the cache), so the steps with <see cref="_recordTable"/> retrieve the JSON for
        /// every item in storage.
        ///
        /// Additionally, the record is also upserted without the trait data.  This is something to be aware of because
        /// the trait may have been showing up in search results but actually would fail if downstream or triggered
        /// downstream steps acted on this record.  A hook developer should go to great lengths to find the host
        /// record and alter it (when this is thought of as default behavior) before the TD is deleted.
        /// E.g. <see cref="OnTraitDataDeleted"/>
        /// </remarks>
        private async Task DeleteTraitData(TraitDataBase traitData)
        {
            Logger.Debug("Upserting with local deletion trait data with id " + traitData.Id);
            // see OnTraitDataDeleted re sequence in fetching and upserting the record

            // Ok, so this process is very expensive at the moment inside of 2.x, we need search the entire database for
            // this trait data.

            var record = await GetTraitDataRecord(traitData.Id);

            if (record == null)
            {
                Logger.Warn($"Record not found for trait data {traitData.Id}, trait data is local and not matched to a record in this database");
                return;
            }

            // This matches by reference. First throws if the record's data no longer holds this
            // exact instance.
            record = record.WithTraitDataDeleted(await LookupAsync<RecordTypeTrait>(record.TraitData.First(t => t.Value == traitData).Key));

            await Upsert(record);
        }

        protected virtual void CloseDataSyncClient()
        {
            _recordTypeTable = null;
            _recordTypeTraitTable = null;
            _linkTable = null;
            _recordTable = null;
            _settingTable = null;
            _templateDataTable = null;
            _traitTable = null;
            _userTable = null;

            // The table fields are cleared first so that no cached table outlives the client that
            // created it.
            DataSyncClient?.Dispose();
            DataSyncClient = null;
            Store = null;
            ProjectTemplateInfo = null;
        }
    }
}
