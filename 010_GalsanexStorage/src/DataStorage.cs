/*
 * Exposes a GALSANEX project database held in a local SQLite offline store through Datasync
 * offline tables, and hands back domain objects built through a shared DataStorageCache. The table
 * accessors resolve from DataSyncClient and stay null until a client is set, so reads and writes
 * fail until the database is open. Reads check the cache first, then query the table and turn each
 * entity into a domain object with Cache.GetOrCreate. Inserts convert a domain object to an entity
 * stamped with the current user id, write it to the matching table and reset the caches that
 * depend on that table. After that they track the object and raise the insert event. Trait data is
 * never inserted on its own; it is attached to its owning record, and that record is then updated.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

#nullable enable
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Galsanex.Storage.Migration")]

namespace Galsanex.Storage
{
    /// <summary>
    /// Uses Azure mobile client and sqlite-net-std to provide access to offline data stored in sqlite for GALSANEX
    /// </summary>
    public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {
        public const int DefaultQueryLimit = 1000;

        public const string Extension = ".db";

        /// <summary>
        /// Backing fields for the lazily resolved offline tables below; each stays null until the
        /// first access that finds a DataSyncClient.
        /// </summary>
        private IOfflineTable<RecordTypeEntity>? _recordTypeTable;

        private IOfflineTable<RecordTypeTraitEntity>? _recordTypeTraitTable;

        private IOfflineTable<LinkEntity>? _linkTable;

        private IOfflineTable<RecordEntity>? _recordTable;

        private int _sessions;

        private IOfflineTable<SettingEntity>? _settingTable;

        private IOfflineTable<TemplateDataEntity>? _templateDataTable;

        private IOfflineTable<TraitEntity>? _traitTable;

        private IOfflineTable<ProjectUserEntity>? _userTable;

        /// <summary>
        /// Creating new instance of database session that is used to query and retrieve data from a GALSANEX project database
        /// </summary>
        /// <param name="logger"></param>
        public DataStorage(IDebugLogger logger)
        {
            // Logger is assigned first because the cache is built with it on the next line.
            Logger = logger;
            Cache = new DataStorageCache(Logger);
        }

        /// <summary>
        /// Every table accessor goes through this client, so while it is null they all return null.
        /// </summary>
        protected internal DatasyncClient? DataSyncClient { get; set; }

        /// <inheritdoc />
        public Uri? ServiceUri => StorageInfo?.ServiceUri;

        protected internal NonQueryExecutingOfflineSQLiteStore? Store { get; set; }

        string ICachedDataStorage.DefaultTableName => "galsanex_record_type";

        /// <summary>
        /// The null-forgiving operator only silences the compiler, so callers using the interface
        /// get null here when no store is set.
        /// </summary>
        IGenericSqlite ICachedDataStorage.Store => Store!;

        /// <summary>
        /// Unlike the other tables, this one is not kept in a field, so each access asks the client
        /// for the table again.
        /// </summary>
        internal IOfflineTable<AttachmentEntity>? AttachmentTable => DataSyncClient?.GetOfflineTable<AttachmentEntity>();

        internal DataStorageCache Cache { get; }

        DataStorageCache ICachedDataStorage.Cache => Cache;

        /// <summary>
        /// The ??= keeps the first non-null table; while the client is null the result is null and
        /// the lookup is retried on the next access. Once stored, the field keeps that table even
        /// if DataSyncClient is later replaced.
        /// </summary>
        internal IOfflineTable<RecordTypeEntity>? RecordTypeTable =>
            _recordTypeTable ??= DataSyncClient?.GetOfflineTable<RecordTypeEntity>();

        internal IOfflineTable<RecordTypeTraitEntity>? RecordTypeTraitTable =>
            _recordTypeTraitTable ??= DataSyncClient?.GetOfflineTable<RecordTypeTraitEntity>();

        internal IOfflineTable<LinkEntity>? LinkTable => _linkTable ??= DataSyncClient?.GetOfflineTable<LinkEntity>();

        internal IOfflineTable<RecordEntity>? RecordTable =>
            _recordTable ??= DataSyncClient?.GetOfflineTable<RecordEntity>();

        internal IOfflineTable<SettingEntity>? SettingTable =>
            _settingTable ??= DataSyncClient?.GetOfflineTable<SettingEntity>();

        internal IOfflineTable<TemplateDataEntity>? TemplateDataTable =>
            _templateDataTable ??= DataSyncClient?.GetOfflineTable<TemplateDataEntity>();

        internal IOfflineTable<TraitEntity>? TraitTable =>
            _traitTable ??= DataSyncClient?.GetOfflineTable<TraitEntity>();

        internal IOfflineTable<ProjectUserEntity>? UserTable =>
            _userTable ??= DataSyncClient?.GetOfflineTable<ProjectUserEntity>();

        /// <summary>
        /// Is offline only, that is neither local or remote stores are available
        /// </summary>
        public bool IsOfflineOnly => ActiveDatabasePath is null
                                     || (StorageInfo?.IsLocal ?? true);

        /// <inheritdoc />
        public string? ActiveDatabasePath { get; private set; }

        /// <summary>
        /// Current database user who is operating on the database
        /// </summary>
        public IProjectUser? CurrentUser { get; private set; }

        public ProjectTemplateInfo? ProjectTemplateInfo { get; private set; }

        public LocalStorageInfo? StorageInfo { get; private set; }

        public IDebugLogger Logger { get; }

        /// <summary>
        /// Return the form forming the root of the project form hierarchy
        /// </summary>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public async Task<IReadOnlyCollection<RecordType>> GetRootForms()
        {
            // A null table means no client is set, which is reported here as a database that is
            // not open.
            if (RecordTypeTable is null)
            {
                throw new InvalidOperationException("Database is not open");
            }

            // A root form has neither a group parent nor a subsection parent.
            var query = RecordTypeTable.CreateQuery().Where(f => f.GroupParentId == null && f.SubsectionParentId == null);
            var rootForms = new List<RecordType>();

            await foreach (var form in query.ToAsyncEnumerable())
            {
                // Each entity is mapped to its RecordType through the cache rather than built
                // directly, so the cache decides whether an existing domain object is reused.
                rootForms.Add(await Cache.GetOrCreate<RecordType>(form, this));
            }

            return rootForms;
        }

        public Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordType recordType)
        {
            // No trait id and no index, so the query can be answered from the per-type trait list
            // cache once that list has been filled.
            return GetRecordTypeTraits(new RecordTraitQuery(TraitId: null, RecordTypeId: recordType.Id));
        }

        public async Task<RecordTypeTrait?> GetRecordTypeTrait(RecordType recordType, Trait trait, int index)
        {
            // The single-item cache is keyed by trait, record type and index, so a hit skips the
            // query entirely.
            var cachedFormTrait = Cache.TryGetFormTrait(new RecordTraitKey(trait.Id, recordType.Id, index));
            if (cachedFormTrait is not null)
            {
                return cachedFormTrait;
            }

            // OrderBy on a nullable SortOrder places entries without a SortOrder first, unlike the
            // sort in the overload below, which places them last.
            var recordTypeTraits =
                (await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, recordType.Id))).OrderBy(f => f.SortOrder)
                                                                                          .ToList();

            // An index past the end gives null; for example, two matching traits and index 2
            // returns null.
            return recordTypeTraits.Count > index ? recordTypeTraits[index] : null;
        }

        public async Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(RecordTraitQuery query)
        {
            // If we have a cached value, use it instead
            if (query.RecordTypeId is not null && query.TraitId is not null)
            {
                // The single-item cache is only consulted when an index is given; without one, the
                // lookup falls through to the table.
                if (query.Index.HasValue)
                {
                    var trait = Cache.TryGetFormTrait(
                        new RecordTraitKey(query.TraitId, query.RecordTypeId, query.Index.Value));

                    if (trait is not null)
                    {
                        return new[]
                        {
                            trait
                        };
                    }
                }
            }

            // A record type with no trait filter and no index can be served from the cached list
            // for the whole type.
            if (query.RecordTypeId is not null && query.TraitId is null)
            {
                if (!query.Index.HasValue)
                {
                    var traits = Cache.TryGetFormTraits(query.RecordTypeId);
                    if (traits is not null)
                    {
                        return traits;
                    }
                }
            }

            // If no database is open the table is null, and CreateQuery then fails with a
            // NullReferenceException.
            var recordTypeTraitQuery = RecordTypeTraitTable!.CreateQuery();

            // The filters combine; with neither id set, the query returns every record type trait.
            if (query.RecordTypeId is not null)
            {
                recordTypeTraitQuery = recordTypeTraitQuery.Where(f => f.RecordTypeId == query.RecordTypeId);
            }

            if (query.TraitId is not null)
            {
                recordTypeTraitQuery = recordTypeTraitQuery.Where(f => f.TraitId == query.TraitId);
            }

            // The Index is not applied to the query, so a cache miss with an index returns every
            // match for the trait and type.
            var results = new List<RecordTypeTrait>();
            await foreach (var formTraitEntity in recordTypeTraitQuery.ToAsyncEnumerable())
            {
                results.Add(await Cache.GetOrCreate<RecordTypeTrait>(formTraitEntity, this));
            }

            // Only cache results where we are getting a FormTraits collection
            if (query.RecordTypeId is not null && query.TraitId is null)
            {
                if (!query.Index.HasValue)
                {
                    // Entries with a SortOrder come first in ascending order, and entries without
                    // one follow in LocalCreated order. For example, SortOrder 2, none and 1 sort
                    // to 1, 2, none.
                    results.Sort(
                        (f1, f2) =>
                        {
                            if (f1.SortOrder.HasValue && f2.SortOrder.HasValue)
                            {
                                return f1.SortOrder.Value.CompareTo(f2.SortOrder.Value);
                            }

                            if (f1.SortOrder.HasValue)
                            {
                                return -1;
                            }

                            if (f2.SortOrder.HasValue)
                            {
                                return 1;
                            }

                            return f1.LocalCreated.CompareTo(f2.LocalCreated);
                        });

                    // Only the complete, sorted list for a type is cached, which is why
                    // GetRecordTypeTraits(RecordType) can be served from the cache afterwards.
                    Cache.CacheFormTraits(query.RecordTypeId, results);
                }
            }

            return results;
        }

        public virtual async Task Insert<T>(T data) where T : GalsanexObject
        {
            // The type is checked before conversion; trait data goes through Insert(TraitDataBase,
            // Record) instead.
            if (data.EntityType == GalsanexDataType.TraitData)
            {
                throw new InvalidOperationException("TraitData must be inserted in the context of a Record");
            }

            var skipCache = false;
            // When no current user is set, the entity is stamped with a null user id.
            var entity = data.ToEntity(CurrentUser?.Id, ChangeType.Insert);

            try
            {
                switch (entity)
                {
                    case RecordTypeTraitEntity formTraitEntity:
                        await RecordTypeTraitTable!.InsertItemAsync(formTraitEntity);

                        // IsRelationshipTraitId is only awaited when no related record type id is
                        // set; either case invalidates the related-forms cache.
                        if (formTraitEntity.RelatedRecordTypeId is not null ||
                            await IsRelationshipTraitId(formTraitEntity.TraitId))
                        {
                            Cache.ResetRelatedFormsCache();
                        }

                        // The type's cached trait list is cleared so the next GetRecordTypeTraits
                        // call rebuilds it including the new trait.
                        Cache.ResetFormTraitCache(formTraitEntity.RecordTypeId);
                        break;
                    case TemplateDataEntity templateDataEntity:
                        await TemplateDataTable!.InsertItemAsync(templateDataEntity);

                        // Inserting a project hierarchy template reloads ProjectTemplateInfo so it
                        // reflects the new data.
                        if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
                        {
                            await InitializeProjectTemplateInfo();
                        }

                        break;
                    case TraitEntity traitEntity:
                        await TraitTable!.InsertItemAsync(traitEntity);
                        break;
                    case RecordTypeEntity formEntity:
                        await RecordTypeTable!.InsertItemAsync(formEntity);
                        // A new form changes the tree under its group parent and may change the
                        // related-forms data, so both caches are cleared.
                        InvalidateFormTreeCache(formEntity.GroupParentId);
                        Cache.ResetRelatedFormsCache();
                        break;
                    case RecordEntity recordEntity:
                        await RecordTable!.InsertItemAsync(recordEntity);
                        break;
                    case LinkEntity linkEntity:
                        await LinkTable!.InsertItemAsync(linkEntity);
                        break;
                    case SettingEntity settingEntity:
                        await SettingTable!.InsertItemAsync(settingEntity);
                        break;
                    case AttachmentEntity attachmentEntity:
                        // Attachments go through a helper instead of an offline table, and they
                        // skip the cache tracking step after the switch.
                        await AttachmentSqlHelper.Insert(this, attachmentEntity);
                        skipCache = true;
                        break;
                    // A trait-data entity reaching the switch is also rejected, matching the
                    // EntityType check above.
                    case TraitDataEntity _:
                        throw new InvalidOperationException(
                            "TraitData must be inserted into the owning record and cannot be inserted directly");
                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity));
                }
            }
            catch (SQLiteException ex)
            {
                // The failure is logged with the SQLite details and rethrown unchanged; no cache
                // has been touched yet because cache updates come after the try.
                Logger.Warn(
                    $"Failed to insert {entity.EntityType} {entity.Id} into the store because '{ex.SqliteMessage}'. SQlite error: {ex.SqliteErrorCode}",
                    ex);
                throw;
            }
            catch (OfflineStoreException ex)
            {
                // Only an inner SQLite error is logged; any other cause is rethrown without a log
                // entry.
                if (ex.InnerException is SQLiteException innerException)
                {
                    Logger.Warn(
                        $"Failed to insert {entity.EntityType} {entity.Id} into the store because '{innerException.SqliteMessage}'. SQlite error: {innerException.SqliteErrorCode}",
                        innerException);
                }

                throw;
            }

            // Update cache after any database bits have succeeded
            if (!skipCache)
            {
                // The record hook and data.Update run only when TrackDomainObject returns true.
                if (Cache.TrackDomainObject(data, this))
                {
                    if (data is Record record)
                    {
                        Logger.Debug($"Inserted record {record.Id}");
                        await OnRecordUpdateOrInsert(record);
                    }

                    // The object is refreshed from the entity that was written, so it matches the
                    // stored state.
                    data.Update(entity, this);
                }
            }

            // Local wall-clock time, not UTC.
            LastLocalChange = DateTime.Now;
            // The insert event is raised for attachments too, since it sits outside the skipCache
            // check.
            await RaiseDataInserted(data);
        }

        public async Task Insert(TraitDataBase traitData, Record record)
        {
            // Delegates to the static overload with this instance as the storage.
            await Insert(traitData, record, this);
        }

        internal static async Task Insert(TraitDataBase traitData, Record record, ICachedDataStorage storage)
        {
            // The query has no index, so it is answered from the table rather than from the
            // single-item cache.
            var formTraits =
                await storage.GetRecordTypeTraits(new RecordTraitQuery(traitData.TraitId, record.RecordTypeId));
            // Trait data can only be stored for a trait that the record's type defines.
            if (formTraits.Count == 0)
            {
                throw new InvalidOperationException(
                    $"No form trait found matching trait {traitData.TraitId} on recordType {record.RecordTypeId}");
            }

            // Record will be stored in the cache once inserted or updated
            var recordWithTraitData = record.With(formTraits.First(), traitData);

            try
            {
                // The trait data id is mapped to the record in the cache before the update that
                // stores it.
                storage.Cache.MapTraitDataId(record, traitData.Id);
                // The record copy that carries the trait data is persisted through Update rather
                // than Insert.
                await storage.Update(recordWithTraitData);
                if (storage.Cache.TrackDomainObject(traitData, record)) // Do not re-track if we are the one who were doing the tracking per above; this should just track traits that have been destroyed but given new instance to track
                {
                    traitData.Update(traitData.Entity, storage); // Track by the caller, don't track by Insert/Update, because we are intending these to be the same object
                }

                // The temporary copy is untracked so the cache does not keep it after this call.
                storage.StopTracking(recordWithTraitData);
            }
            finally
            {
                // The copy is disposed even when the update throws.
                recordWithTraitData?.Dispose();
            }
        }

        public async Task Update(TraitDataBase traitData, Record record)
        {
            // Delegates to the UpdateTraitData extension with this instance as the storage.
            await this.UpdateTraitData(traitData, record);
        }
    }
}
