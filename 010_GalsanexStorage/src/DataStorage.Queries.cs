/*
 * Holds the query side of the storage container: lookups by reserved name or record name, listing
 * the traits of a record type, walking the record type hierarchy, checking whether objects have
 * data, and resolving relationships, users and links. Rows read from the tables are passed,
 * together with this storage, to Cache.GetOrCreate to become domain objects. Form trees, related
 * forms and record-type traits are looked up in the cache before any table is queried. Leaf forms,
 * child forms with a relationship and the relationship scan itself are handed to
 * StorageExtensions, which receives this instance back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.Datasync.Client;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Query;
using Galsanex.Storage.Template;

namespace Galsanex.Storage
{
    /// <summary>
    ///  Main data storage container.
    /// </summary>
    public partial class DataStorage : IDisposable, ICachedDataStorage, IDataStorage, ITemplateStorage, IBulkOperationManager
    {

        /// <summary>
        /// Lookup a single matching reserved named object.
        /// </summary>
        /// <param name="reservedName"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        public async Task<T> LookupReservedAsync<T>(string reservedName)
            where T : GalsanexObject
        {
            // The data type is derived from T alone, so the switch picks the table to search. The
            // six supported branches all follow the same pattern against their own table.
            var type = GalsanexDataTypeExtensions.GetDataType<T>();
            switch (type)
            {
                case GalsanexDataType.RecordType:
                {
                    // Take(1) limits the query to one row, and FirstOrDefault yields null when
                    // nothing matched. A found row goes through the cache to become a T. Otherwise
                    // default(T) is returned, which is null because T is constrained to a class
                    // type.
                    var entity = (await RecordTypeTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                case GalsanexDataType.Trait:
                {
                    var entity = (await TraitTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                case GalsanexDataType.RecordTypeTrait:
                {
                    var entity = (await RecordTypeTraitTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                case GalsanexDataType.TemplateData:
                {
                    var entity = (await TemplateDataTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                case GalsanexDataType.Record:
                {
                    var entity = (await RecordTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                case GalsanexDataType.Setting:
                {
                    var entity = (await SettingTable.Where(f => f.ReservedName == reservedName).Take(1).ToAsyncEnumerable().ToListAsync())
                        .FirstOrDefault();
                    return entity != null
                        ? await Cache.GetOrCreate<T>(entity, this)
                        : default(T);
                }
                // These kinds have no reserved name column in this lookup. A caller asking for
                // them gets an exception instead of null.
                case GalsanexDataType.ProjectUser:
                case GalsanexDataType.Link:
                case GalsanexDataType.Attachment:
                case GalsanexDataType.TraitData:
                case GalsanexDataType.MetaData:
                    throw new InvalidOperationException($"Entity type {type} does not support ReservedName lookup");
                default:
                    // Any other enum value lands here. For example, LinkData is not listed above
                    // and throws ArgumentOutOfRangeException.
                    throw new ArgumentOutOfRangeException();
            }
        }

        public Task<IReadOnlyCollection<Trait>> GetTraits(RecordType recordType)
        {
            return GetTraits(recordType.Id);
        }

        /// <summary>
        /// Walks every record-type-trait row whose RecordTypeId equals formId. For each row it
        /// prefers the cached RecordTypeTrait, found by the row's EntityType and Id, and takes its
        /// Trait. Otherwise it looks the trait up by TraitId. Rows whose trait can't be resolved
        /// are logged and skipped, so the result can hold fewer traits than there are rows.
        /// </summary>
        public async Task<IReadOnlyCollection<Trait>> GetTraits(string formId)
        {
            var traits = new List<Trait>();
            await foreach (var formTraitEntity in RecordTypeTraitTable
                               .Where(f => f.RecordTypeId == formId)
                               .ToAsyncEnumerable())
            {
                // This should be a cache hit 99% of the time
                var cachedRecordTypeTrait = Cache.TryGetCacheObject<RecordTypeTrait>(formTraitEntity.EntityType,
                    formTraitEntity.Id);
                Trait trait;
                // Try to get the trait from the cached recordType trait
                if (cachedRecordTypeTrait != null)
                {
                    traits.Add(cachedRecordTypeTrait.Trait);
                    continue;
                }

                // Reached only when the join object isn't cached.
                trait = await LookupAsync<Trait>(formTraitEntity.TraitId);
                if (trait != null)
                {
                    traits.Add(trait);
                    continue;
                }

                // The row is skipped after logging at both warn and error level, and the loop
                // moves to the next row.
                Logger.Warn($"Could not find trait {formTraitEntity.TraitId} associated with recordType trait {formTraitEntity.Id}");
                Logger.Error("Trait foreign key missing on RecordTypeTrait");
            }

            return traits;
        }

        /// <summary>
        /// A null RecordTypeId means no record type scope, and the whole query goes to
        /// GetAllTraits. Otherwise traits are resolved as in the string overload, then passed
        /// through TraitFilter. A null filter accepts every trait.
        /// </summary>
        public async Task<IReadOnlyCollection<Trait>> GetTraits(TraitQuery queryData)
        {
            if (queryData.RecordTypeId == null)
                return await GetAllTraits(queryData);
            var traits = new List<Trait>();
            await foreach (var formTraitEntity in RecordTypeTraitTable
                               .Where(f => f.RecordTypeId == queryData.RecordTypeId)
                               .ToAsyncEnumerable())
            {
                // This should be a cache hit 99% of the time
                var cachedRecordTypeTrait = Cache.TryGetCacheObject<RecordTypeTrait>(formTraitEntity.EntityType,
                    formTraitEntity.Id);
                Trait trait;
                // Try to get the trait from the cached recordType trait
                if (cachedRecordTypeTrait != null)
                {
                    trait = cachedRecordTypeTrait.Trait;
                }
                else
                {
                    trait = await LookupAsync<Trait>(formTraitEntity.TraitId);

                }

                // Here the null check covers both the cached trait and the looked-up one before
                // filtering.
                if (trait == null)
                {
                    Logger.Warn($"Could not find trait {formTraitEntity.TraitId} associated with recordType trait {formTraitEntity.Id}");
                    Logger.Error("Trait foreign key missing on RecordTypeTrait");
                    continue;
                }

                // For example, if a record type links three traits and the filter returns false
                // for one, only two are returned.
                if (queryData.TraitFilter == null
                    || queryData.TraitFilter(trait)
                   )
                {
                    traits.Add(trait);
                }
            }

            return traits;
        }

        public async Task<IReadOnlyCollection<RecordType>> GetChildForms(string formId, bool recurse = false)
        {

            // The recurse flag is passed with the id, so recursive and direct child lists are
            // looked up separately.
            var cachedTree = Cache.TryGetFormTree(formId, recurse);
            if (cachedTree != null)
            {
                return cachedTree;
            }
            // This check runs only after the cache lookup, so a cached tree is still returned when
            // the table is null.
            if (RecordTypeTable == null)
            {
                throw new ArgumentNullException(nameof(RecordTypeTable));
            }

            var children = new List<RecordType>();
            // Children are record types whose GroupParentId equals formId. Subsection children are
            // not included.
            await foreach (var entity in RecordTypeTable.CreateQuery().Where(f => f.GroupParentId == formId).ToAsyncEnumerable())
            {
                var child = await Cache.GetOrCreate<RecordType>(entity, this);
                children.Add(child);
                if (recurse)
                {
                    // With recursion, each child is followed at once by its own descendants. If A
                    // has children B and C, and B has child D, the result for A is [B, D, C].
                    // Without recursion it is [B, C]. Each nested call also checks and may fill
                    // the cache for its own id.
                    children.AddRange(await GetChildForms(child, true).ConfigureAwait(false));
                }
            }

            // Only recursive results or empty results are stored. A non-empty direct child list is
            // rebuilt from the table on every call.
            if (recurse || children.Count == 0)
            {
                Cache.AddFormTree(formId, children);
            }

            return children;
        }

        public Task<IReadOnlyCollection<RecordType>> GetChildForms(RecordType recordType, bool recurse = false)
        {
            return GetChildForms(recordType.Id, recurse);
        }

        public Task<IReadOnlyCollection<RecordType>> GetLeafForms(RecordType recordType)
        {
            return StorageExtensions.GetLeafForms(this, recordType);
        }



        public Task<IReadOnlyCollection<RecordType>> GetChildFormsWithRelationship(RecordType recordType,
            RecordType relatedRecordType)
        {
            return StorageExtensions.GetChildFormsWithRelationship(this, recordType, relatedRecordType);
        }

        /// <summary>
        /// Returns every row of the record type table, converted through the cache, in the order
        /// the table enumerates them.
        /// </summary>
        public async Task<IReadOnlyList<RecordType>> GetForms()
        {
            var forms = new List<RecordType>();
            await foreach (var form in RecordTypeTable.ToAsyncEnumerable())
            {
                forms.Add(await Cache.GetOrCreate<RecordType>(form, this));
            }

            return forms;
        }

        public async Task<bool> HasData(RecordTypeTrait recordTypeTrait)
        {
            if (recordTypeTrait == null) throw new ArgumentNullException(nameof(recordTypeTrait));
            // The query chosen depends on the data type named by the trait's TraitTypeName.
            switch (GalsanexDataTypeExtensions.GetDataType(recordTypeTrait.TraitTypeName))
            {
                case GalsanexDataType.TraitData:
                    // True if any record-type-trait row pairs this record type with this trait.
                    return await RecordTypeTraitTable.Where(f =>
                            f.RecordTypeId == recordTypeTrait.RecordTypeId &&
                            f.TraitId == recordTypeTrait.TraitId)
                        .HasAny();
                case GalsanexDataType.MetaData:
                    // Only records whose Optional flag is false count as data for metadata.
                    return await RecordTable.Where(f => f.RecordTypeId == recordTypeTrait.RecordTypeId && f.Optional == false).HasAny();
                case GalsanexDataType.LinkData:
                    // The || short-circuits: the subsection query runs only when no link
                    // references this record-type-trait.
                    return await LinkTable.Where(f => f.RecordTypeTraitId == recordTypeTrait.Id).HasAny() ||
                           await RecordTypeTable.Where(f => f.SubsectionParentId == recordTypeTrait.RecordTypeId).HasAny();
            }

            // Data types not handled above are treated as having data.
            return true;
        }

        public async Task<bool> HasData(Trait trait, string formId = null)
        {
            // With no formId, any record-type-trait row referencing the trait counts. A count
            // above zero returns true.
            if (formId == null)
            {
                var entityCount = await RecordTypeTraitTable.Where(t => t.TraitId == trait.Id).LongCountAsync();
                return entityCount > 0;
            }

            // Only the first match for the trait and form pair is checked. If none exists, the
            // mismatch is logged and false is returned rather than throwing.
            var recordTypeTraits = await GetRecordTypeTraits(new RecordTraitQuery(trait.Id, formId));
            var recordTypeTrait = recordTypeTraits.FirstOrDefault();
            if (recordTypeTrait == null)
            {
                Logger.Warn($"Failed to find recordType trait matching trait {trait.Id} and recordType {formId}");
                Logger.Error("Failed check recordType trait for data");
                return false;
            }

            return await HasData(recordTypeTrait);
        }

        /// <summary>
        /// Checks run in order and stop at the first hit: records of this type, then (unless
        /// recordsOnly) its record-type-trait rows, then child record types by group or subsection
        /// parent. A type with no records but one trait returns true normally and false with
        /// recordsOnly.
        /// </summary>
        public async Task<bool> HasData(RecordType recordType, bool recordsOnly = false)
        {
            if (await RecordTable.Where(r => r.RecordTypeId == recordType.Id).HasAny())
            {
                return true;
            }

            if (recordsOnly)
            {
                return false; // a form without data == no records
            }

            if (await RecordTypeTraitTable.Where(f => f.RecordTypeId == recordType.Id).HasAny())
            {
                return true;
            }

            // Forms can be a direct child or a child in a group.
            if (await RecordTypeTable.Where(f => f.GroupParentId == recordType.Id ||
                                                 f.SubsectionParentId == recordType.Id).HasAny())
            {
                return true;
            }

            return false;
        }


        public async Task<bool> IsDescendent(RecordType recordType, string formId)
        {
            return await IsDescendent(this, recordType, formId);
        }

        /// <summary>
        /// A record type counts as a descendant of its own id. Only GroupParentId is followed
        /// upward, one parent per call. For D in group B, which is in group A, asking for "A"
        /// checks that D's parent B isn't A, looks up B, and finds that B's GroupParentId is A, so
        /// it returns true. A parent that can't be found is logged and ends the walk with false.
        /// </summary>
        internal static async Task<bool> IsDescendent(ICachedDataStorage storage, RecordType recordType, string formId)
        {
            if (recordType.Id == formId)
            {
                return true;
            }

            if (recordType.GroupParentId == formId)
            {
                return true;
            }

            if (recordType.GroupParentId != null)
            {
                var parentRecordType = await storage.LookupAsync<RecordType>(recordType.GroupParentId);
                if (parentRecordType != null)
                {
                    return await storage.IsDescendent(parentRecordType, formId);
                }

                storage.Logger.Warn($"Failed to find parent id {recordType.GroupParentId} referenced by {recordType.Id}");
                storage.Logger.Error("Failed to find parent id referenced by child recordType");
            }

            return false;
        }

        public async Task<IReadOnlyCollection<RecordType>> GetRelatedForms(RecordType recordType)
        {
            // Item1 holds the related forms from the cached or freshly computed relationship pair.
            return (await GetRelationships(recordType)).Item1;
        }

        public async Task<IReadOnlyCollection<RecordTypeTrait>> GetExternalRelationships(RecordType recordType)
        {
            var (relatedForms, relatedRecordTypeTraits) = await GetRelationships(recordType);
            return relatedRecordTypeTraits;
        }

        public IDataStorage GetDataStorage()
        {
            return this;
        }

        public async Task<IProjectUser> GetUser(string userId)
        {
            if (UserTable == null)
            {
                throw new InvalidOperationException("User table is not available");
            }

            // When CurrentUser is null, the comparison is against null. A null userId then returns
            // the null CurrentUser without a table lookup.
            if (userId == CurrentUser?.Id)
            {
                return CurrentUser;
            }
            return await LookupAsync<ProjectUser>(userId);
        }

        public IAsyncEnumerable<IProjectUser> GetUsers()
        {
            // Items come straight from the user table, not through the cache.
            return UserTable.GetAsyncItems();
        }

        public DateTime LastLocalChange { get; protected set; }

        public event EventHandler<DataObjectChangedEventArgs> DataChanged;

        public async Task<IReadOnlyList<Link>> GetLinksToRecord(Record record)
        {
            // Selects links whose target is this record, so only incoming links are returned, each
            // converted through the cache.
            var enumerator = LinkTable.Where(l => l.TargetRecordId == record.Id).ToAsyncEnumerable();
            var links = new List<Link>();
            await foreach (var linkEntity in enumerator)
            {
                links.Add(await Cache.GetOrCreate<Link>(linkEntity, this));
            }

            return links;
        }

        /// <summary>
        /// Get all relationships for a form
        /// </summary>
        /// <param name="recordType"></param>
        /// <returns></returns>
        public async Task<(IReadOnlyList<RecordType> RelatedForms, IReadOnlyList<RecordTypeTrait> ReferencedFormTraits)>
            GetRelationships(RecordType recordType)
        {
            // On a cache hit the stored pair is returned as is. Otherwise it is computed by
            // StorageExtensions, stored with AddOrUpdateRelatedForms, and then returned.
            if (Cache.TryGetRelatedForms(recordType, out var related))
            {
                return related;
            }

            Logger.Debug($"Fetching relationships to {recordType.Name}");

            var relationships = await StorageExtensions.GetRelationships(recordType, this);
            Cache.AddOrUpdateRelatedForms(recordType, relationships);
            Logger.Debug($"Found {relationships.Item1.Count} forms and {relationships.Item2.Count} recordType-traits that relate to {recordType.Name}");

            // The tuple is rebuilt so the named elements RelatedForms and ReferencedFormTraits
            // apply to the result.
            return (relationships.Item1, relationships.Item2);
        }

        public bool IsInitialized { get; private set; }

        public async Task<IReadOnlyCollection<RecordTypeTrait>> GetRecordTypeTraits(string formId)
        {
            // An unknown formId yields an empty array, not null. Otherwise the record type fetches
            // its own traits.
            var recordType = await LookupAsync<RecordType>(formId);
            if (recordType == null)
            {
                return Array.Empty<RecordTypeTrait>();
            }

            return await recordType.FetchRecordTypeTraits();
        }


        public virtual Task BatchUpsert<T>(IEnumerable<T> dataobjects) where T : GalsanexObject
        {
            // Forwards to the two-argument overload with the flag set to true.
            return BatchUpsert(dataobjects, true);
        }

        public async Task<Record> LookupRecordByName(string name)
        {
            // Unlike the reserved-name lookup there is no Take(1). Every record with this Name is
            // loaded, and the first one is kept.
            var entity = (await RecordTable.Where(r => r.Name == name).ToAsyncEnumerable().ToListAsync()).FirstOrDefault();
            if (entity == null)
            {
                return null;
            }

            return await Cache.GetOrCreate<Record>(entity, this);
        }
    }
}
