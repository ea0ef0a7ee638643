/*
 * Writes changes to domain objects into the local SQLite-backed tables, keeps the in-memory cache
 * and derived caches in step, and looks objects up by id with the cache checked first. Update and
 * Delete turn the object into an entity stamped with the current user and the change type. They
 * choose the table by the entity's concrete type and then reset the caches that depend on it.
 * Trait data and attachments go through their own helpers. Only after the store write succeeds is
 * the cache updated, or its key removed, then LastLocalChange is set and an updated or deleted
 * event is raised. Lookup hands out the cached instance through Cache.GetOrCreate, so each key
 * maps to one shared object.
 */
using Microsoft.Datasync.Client;
using Microsoft.Datasync.Client.Offline;
using Microsoft.Datasync.Client.Query;
using Microsoft.Datasync.Client.SQLiteStore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {
        /// <summary>
        /// Reads the cached object for the same type and id before writing. If it equals the data,
        /// no store write, LastLocalChange stamp or DataUpdated event happens. Otherwise the entity
        /// is written, the cache is updated and the event is raised. A store failure is logged and
        /// rethrown before the cache or LastLocalChange is touched.
        /// </summary>
        public async Task Update<T>(T data) where T : GalsanexObject
        {
            // Null when the key is not cached. The result is used twice: for the equality shortcut
            // and, further down, to decide whether the passed object must be tracked.
            var cache = Cache.TryGetCacheObject<T>(data.EntityType, data.Id);
            // The cache holds the very same instance that was passed in, or one equal to it (records
            // compare by value), so there is nothing to write to the store; only re-activation may be
            // needed.
            if (cache == data)
            {
                Logger.Info(data.GetType().Name + " data " + data.Id + " has not changed and does not need to be updated");

                // An inactive instance that equals the cached one is re-tracked and refreshed from
                // the cached entity so that it receives later cache updates, unless the cached one is
                // active: an unchanged copy (made with `with`) must not take the place of the
                // instance its holders keep.
                if (!data.IsActive && cache is not { IsActive: true })
                {
                    Logger.Warn($"Tracking a duplicate instance of {data.EntityType} {data.Id}");
                    Cache.TrackDomainObject(data, this);
                    data.Update(((T)cache).ToEntity(), this);
                }

                // Leaving here means holders get no DataUpdated event for an unchanged object.
                return;
            }

            // Only the attachment case sets this, since attachments are written by
            // AttachmentSqlHelper and are kept out of the entity cache update below.
            var skipCache = false;
            GalsanexEntityBase entity;

            // Trait data skips the switch entirely; UpdateTraitData does the write and returns the
            // entity that Cache.Update receives below.
            if (data is TraitDataBase tdb)
            {
                entity = await UpdateTraitData(tdb, null);
            }
            else
            {
                // The entity carries the current user's id, or null when no user is set, plus
                // ChangeType.Update.
                entity = data.ToEntity(CurrentUser?.Id, ChangeType.Update);

                try
                {
                    // Cases are matched top to bottom, so a more derived entity type has to stay
                    // above any base type it shares a case with.
                    switch (entity)
                    {
                        case RecordTypeTraitEntity formTraitEntity:
                            await RecordTypeTraitTable.ReplaceItemAsync(formTraitEntity);
                            // The related-forms cache is reset only when the link points at
                            // another record type.
                            if (formTraitEntity.RelatedRecordTypeId != null)
                            {
                                Cache.ResetRelatedFormsCache();
                            }

                            // The record type's cached trait list holds the replaced link, so it
                            // is dropped, as on insert and delete.
                            Cache.ResetFormTraitCache(formTraitEntity.RecordTypeId);
                            break;

                        case TemplateDataEntity templateDataEntity:
                            await TemplateDataTable.ReplaceItemAsync(templateDataEntity);
                            if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
                            {
                                // Reloads the project template info from the store so it reflects
                                // the replaced hierarchy.
                                await InitializeProjectTemplateInfo();
                            }
                            break;

                        case TraitEntity traitEntity:
                            await TraitTable.ReplaceItemAsync(traitEntity);
                            if (traitEntity.RelatedRecordTypeId != null)
                            {
                                Cache.ResetRelatedFormsCache();
                            }
                            break;

                        case RecordTypeEntity formEntity:
                            await RecordTypeTable.ReplaceItemAsync(formEntity);
                            // Both the record type's own tree node and its group parent's node are
                            // dropped, since the parent's tree contains this record type.
                            InvalidateFormTreeCache(formEntity.Id);
                            InvalidateFormTreeCache(formEntity.GroupParentId);
                            break;

                        case RecordEntity record:
                            await RecordTable.ReplaceItemAsync(record);
                            break;

                        case LinkEntity link:
                            await LinkTable.ReplaceItemAsync(link);
                            break;

                        case SettingEntity setting:
                            await SettingTable.ReplaceItemAsync(setting);
                            break;

                        case TraitDataEntity _:
                            // Every TraitDataBase took the branch above, so reaching this case
                            // means a non-trait-data object produced a trait data entity; it
                            // throws instead of writing.
                            throw new InvalidOperationException("Should be handled by previous condition");

                        case AttachmentEntity attachment:
                            await AttachmentSqlHelper.Update(this, attachment);
                            skipCache = true;
                            break;

                        default:
                            // Unknown entity types throw before any store write or cache change.
                            throw new ArgumentOutOfRangeException(nameof(entity));
                    }
                }
                catch (SQLiteException sqlEx)
                {
                    Logger.Error($"Failed to update {entity.EntityType} {entity.Id} in the store because '{sqlEx.SqliteMessage}'. SQlite error: {sqlEx.SqliteErrorCode}", sqlEx);
                    // A bare throw keeps the original exception and stack trace for the caller.
                    throw;
                }
                catch (OfflineStoreException osEx)
                {
                    // Only store exceptions that wrap a SQLite error are logged; every store
                    // exception is rethrown unchanged.
                    if ((osEx.InnerException is SQLiteException sqlEx))
                    {
                        Logger.Error($"Failed to UPDATE {entity.EntityType} {entity.Id} in the store because '{sqlEx.SqliteMessage}'. SQlite error: {sqlEx.SqliteErrorCode}", sqlEx);
                    }
                    throw;
                }
            }

            // Set once the store write succeeds, attachments included, because attachments skip
            // the cache block below.
            LastLocalChange = DateTime.Now;

            if (!skipCache)
            {
                // A copy of a tracked, active object (made with `with`) updates the tracked one,
                // which stays tracked, so every holder sees the change (records keep their record
                // type's instance); otherwise tracking must precede Cache.Update so the cache
                // update reaches this instance.
                if (cache is not { IsActive: true })
                {
                    Cache.TrackDomainObject(data, this);
                }

                if (data is Record record)
                {
                    // Runs before Cache.Update, so trait data caching, link rows and subsection
                    // parents are handled before the record's own cache entry is refreshed.
                    await OnRecordUpdateOrInsert(record);
                }

                Cache.Update(entity, this);
                LastLocalChange = DateTime.Now;
            }

            // Raised after every successful write, attachments included.
            await RaiseDataUpdated(data);
        }


        /// <summary>
        /// Makes sure the record's trait data is cached, then rewrites its link rows through
        /// UpdateLinks. Last, it refreshes the chain of cached subsection parents.
        /// </summary>
        private async Task OnRecordUpdateOrInsert(Record record)
        {
            EnsureRecordTraitDataCached(record);

            await UpdateLinks(record);
            PropagateUpdateToSubsectionParents(record);
        }

        /// <summary>
        /// Walks up the SubsectionParentId chain and only touches the cache; nothing is written to
        /// the store. Example: C's parent is B and B's parent is A. B is refreshed if it holds a
        /// live link value pointing at C, then A if it links to B. The walk stops at the first
        /// parent that is not cached or does not link.
        /// </summary>
        private void PropagateUpdateToSubsectionParents(Record record)
        {
            // propagate update to subsection parents
            // This could be really expensive. Avoid the recursive call into DataStorage.Update.
            while (record.SubsectionParentId != null)
            {
                var parent = Cache.TryGetCacheObject<Record>(record.SubsectionParentId);
                if (parent == null)
                {
                    return;
                }
                // Matches a Link trait data whose first value equals the child's id; object.Equals
                // compares the boxed value with the id string.
                var targetLink = parent.TraitData.Values.FirstOrDefault(t => t.DataType == DataType.Link && Equals(t.GetValues().FirstOrDefault(), record.Id));
                if (targetLink == null || targetLink.Deleted)
                {
                    return;
                }

                Logger.Debug("Notifying subsection parent " + parent.Name + " of update " + record.Name);
                // Built from the parent's current state with no user or change type, and used only
                // for Cache.Update.
                var tde = parent.ToEntity();
                Cache.Update(tde, this);
                record = parent;
            }
        }


        /// <summary>
        /// Trait data is handed wholly to DeleteTraitData and returns early. Other objects become
        /// an entity stamped ChangeType.Delete, are removed from their table, then dropped from the
        /// cache, and DataDeleted is raised. If the store delete throws, the cache entry is kept.
        /// </summary>
        public async Task Delete<T>(T data) where T : GalsanexObject
        {
            if (data is TraitDataBase tdb)
            {
                await DeleteTraitData(tdb);
                return;
            }

            var entity = data.ToEntity(CurrentUser?.Id, ChangeType.Delete);

            Logger.Debug($"Deleting {data.GetType()}");
            try
            {
                switch (entity)
                {
                    case RecordTypeTraitEntity formTraitEntity:
                        await RecordTypeTraitTable.DeleteItemAsync(formTraitEntity);
                        if (formTraitEntity.RelatedRecordTypeId != null)
                        {
                            Cache.ResetRelatedFormsCache();
                        }

                        Cache.ResetFormTraitCache(formTraitEntity.RecordTypeId);
                        break;

                    case TemplateDataEntity templateDataEntity:
                        await TemplateDataTable.DeleteItemAsync(templateDataEntity);
                        if (templateDataEntity.DataType == TemplateDataType.ProjectHierarchy)
                        {
                            await InitializeProjectTemplateInfo();
                        }
                        break;

                    case TraitEntity traitEntity:
                        await TraitTable.DeleteItemAsync(traitEntity);
                        if (traitEntity.RelatedRecordTypeId != null)
                        {
                            Cache.ResetRelatedFormsCache();
                        }
                        break;

                    case RecordTypeEntity formEntity:
                        await RecordTypeTable.DeleteItemAsync(formEntity);

                        InvalidateFormTreeCache(formEntity.Id);
                        InvalidateFormTreeCache(formEntity.GroupParentId);

                        break;

                    case RecordEntity record:
                        // Removes the record's outgoing link rows before the record row itself;
                        // links held by other records that point to it are not touched here.
                        await DeleteInternalLinks(record.Id);
                        await RecordTable.DeleteItemAsync(record);
                        break;

                    case LinkEntity link:
                    {
                        await LinkTable.DeleteItemAsync(link);

                        // when a link is removed, the associated linktraitdata value must be deleted.
                        var record = await this.LookupAsync<Record>(link.RecordId);
                        if (record?.TraitDataEntities.ContainsKey(link.RecordTypeTraitId) == true)
                        {
                            Logger.Debug("Marking associated LinkTraitData as deleted since " + link.Id + " was deleted");

                            var linkTraitDataEntity = record.TraitDataEntities[link.RecordTypeTraitId];
                            // GetOrCreate returns the cached instance, so DeleteTraitData acts on
                            // the same object its holders keep.
                            var linkTraitData = await Cache.GetOrCreate<LinkTraitData>(linkTraitDataEntity, this);
                            await DeleteTraitData(linkTraitData);
                        }

                        break;
                    }

                    case SettingEntity setting:
                        await SettingTable.DeleteItemAsync(setting);
                        break;

                    case AttachmentEntity attachment:
                        // Attachments are deleted by id through the helper rather than through a
                        // table.
                        await AttachmentSqlHelper.Delete(this, attachment.Id);
                        Logger.Debug("Deleted attachment " + attachment.DisplayName);
                        break;

                    default:
                        throw new ArgumentOutOfRangeException(nameof(entity));
                }
            }
            catch (OfflineStoreException osEx)
            {
                // Only store exceptions that wrap a SQLite error are logged here; every caught
                // exception is rethrown and the cache is left as it was.
                if ((osEx.InnerException is SQLiteException sqlEx))
                {
                    Logger.Error($"Failed to DELETE {entity.EntityType} {entity.Id} from the store because '{sqlEx.SqliteMessage}'. SQlite error: {sqlEx.SqliteErrorCode}", sqlEx);
                }
                throw;
            }

            // Removed only after the store delete succeeds, using the key derived from the domain
            // object.
            Cache.TryRemove(data.ToKey());
            LastLocalChange = DateTime.Now;
            await RaiseDataDeleted(data);
        }


        /// <summary>
        /// Deletes every record of a record type that no longer exists, with its outgoing links and
        /// local attachments. Works on the stored rows, as such records cannot be loaded.
        /// </summary>
        public async Task DeleteOrphanedRecords(string recordTypeId)
        {
            // Streams the stored rows that carry the record type id. For each row it deletes the
            // outgoing links, the attachments and the row, in that order, then removes the cache
            // key. No DataDeleted event is raised, and LastLocalChange is set even when no row
            // matched.
            await foreach (var record in RecordTable.Where(r => r.RecordTypeId == recordTypeId).ToAsyncEnumerable())
            {
                Logger.Debug("Deleting orphaned record '" + record.Id + "' of missing record type '" + recordTypeId + "'");
                await DeleteInternalLinks(record.Id);
                await AttachmentSqlHelper.DeleteAttachmentsForRecordId(record.Id, this);
                await RecordTable.DeleteItemAsync(record);
                Cache.TryRemove(record.ToKey());
            }

            LastLocalChange = DateTime.Now;
        }

        /// <summary>
        /// Deletes, one by one, only the link rows whose RecordId is the given record. It does not
        /// remove cached link objects or raise events.
        /// </summary>
        protected async Task DeleteInternalLinks(string recordId)
        {
            await foreach (var next in LinkTable.Where(l => l.RecordId == recordId).ToAsyncEnumerable())
            {
                Logger.Debug("Deleting link to '" + next.TargetRecordId + "' because '" + recordId + "' is being deleted");
                await LinkTable.DeleteItemAsync(next);
            }
        }


        /// <summary>
        /// Returns null, with a logged error, for a null or empty id, and also when the row does
        /// not exist. A cache hit is returned as is. On a miss, the table chosen by T's data type
        /// is read and the entity goes through Cache.GetOrCreate, so later lookups get the same
        /// instance. Undefined and MetaData types throw.
        /// </summary>
        public async Task<T> LookupAsync<T>(string id) where T : GalsanexObject
        {
            if (string.IsNullOrEmpty(id))
            {
                Logger.Error($"Cannot lookup null {typeof(T)} ID");
                return null;
            }

            var type = GalsanexDataTypeExtensions.GetDataType<T>();

            { // cache
                // The cache is checked before any table read, so an object already cached is never
                // reloaded from the store.
                var cache = Cache.TryGetCacheObject<T>(type, id);
                if (cache != null)
                {
                    return cache;
                }
            }

            switch (type)
            {
                case GalsanexDataType.RecordType:
                    {
                        var entity = await RecordTypeTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.Trait:
                    {
                        var entity = await TraitTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.RecordTypeTrait:
                    {
                        var entity = await RecordTypeTraitTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.TemplateData:
                    {
                        var entity = await TemplateDataTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.Record:
                    {
                        var entity = await RecordTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.Link:
                    {
                        var entity = await LinkTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.Setting:
                    {
                        var entity = await SettingTable.GetItemAsync(id);
                        if (entity == null)
                            return null;

                        return await Cache.GetOrCreate<T>(entity, this);
                    }

                case GalsanexDataType.Attachment:
                    {
                        // Attachments come from the helper and are not passed through
                        // Cache.GetOrCreate.
                        var attachment = await AttachmentSqlHelper.Lookup(this, id);
                        if (attachment == null)
                            return null;

                        // The as cast yields null when T is not the attachment's type.
                        return attachment as T;
                    }

                case GalsanexDataType.TraitData:
                    {
                        // GetTraitDataById returns a tuple; only its first item, the trait data,
                        // is returned.
                        return (await GetTraitDataById<T>(id)).Item1;
                    }

                case GalsanexDataType.ProjectUser:
                    {
                        var userEntity = await UserTable.GetItemAsync(id);
                        if (userEntity == null)
                            return null;

                        // Created as ProjectUser and then cast, so a T other than ProjectUser gets
                        // null.
                        var user = await Cache.GetOrCreate<ProjectUser>(userEntity, this);
                        return user as T;
                    }

                case GalsanexDataType.Undefined:
                case GalsanexDataType.MetaData:
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
