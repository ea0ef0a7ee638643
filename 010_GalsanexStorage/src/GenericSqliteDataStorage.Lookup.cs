/*
 * Resolves an entity of a requested type by id, checking the shared object cache before any
 * database work. On a cache miss it requires open connections, then picks a source from the data
 * type mapped from T: record tables, trait lookups, entity tables, record queries or attachments.
 * Traits and record-type traits found this way are registered with the cache, and trait data is
 * resolved through its owning record.
 */
using Galsanex.Storage.Model;
using Galsanex.Storage.Template;
using static Galsanex.Storage.IdConventions;

namespace Galsanex.Storage;

/// <summary>
/// Implements the storage interface to a SQLite database
/// </summary>
/// <param name="basePathFormat">File path to database. May contain {0} or {CompanyId} which will be expanded into the active company</param>
public partial class GenericSqliteDataStorage(string basePathFormat) : ICachedDataStorage, ITemplateStorage, IBulkOperationManager
{
    /// <summary>
    /// Looks up an entity by id, first in the cache and then in the database
    /// </summary>
    public async Task<T?> LookupAsync<T>(string id) where T : GalsanexObject
    {
        var cached = Cache.TryGetCacheObject<T>(id);
        if (cached != null)
        {
            // A cached record counts as gone if either the record or its record type has been
            // disposed, so callers get null rather than a dead object.
            if (cached is Record record && (record.IsDisposed || record.RecordType.IsDisposed))
                return null;
            return cached;
        }

        if (Connections == null)
            throw new InvalidOperationException("Database not initialized");

        switch (GalsanexDataTypeExtensions.GetDataType<T>())
        {
            case GalsanexDataType.Undefined:
                throw new InvalidOperationException("Cannot lookup undefined type");
            case GalsanexDataType.RecordType:
                // Record types come straight from the in-memory record table map and are not
                // registered with the cache.
                return RecordTables.ContainsKey(id) ? (T?)(object?)RecordTables[id].RecordType : null;
            case GalsanexDataType.Trait:
            {
                var trait = GetTrait(id);
                // The entity table is only consulted when GetTrait finds nothing and such a table
                // exists.
                if (trait == null && HasEntityTable)
                    trait = await LookupGalsanexEntity<Trait>(id);
                if (trait == null)
                    return null;
                Cache.TrackDomainObject(trait, this);
                return (T?)(object?)trait;
            }
            case GalsanexDataType.RecordTypeTrait:
            {
                var recordTypeTrait = LookupRecordTypeTrait(id);
                if (recordTypeTrait == null)
                    return null;
                Cache.TrackDomainObject(recordTypeTrait, this);
                return (T?)(object?)recordTypeTrait;
            }
            case GalsanexDataType.TemplateData:
                return await LookupGalsanexEntity<T>(id);
            case GalsanexDataType.Record:
                return (T?)(object?)await LookupRecord(id);
            case GalsanexDataType.Link:
                // Links are resolved from the cache alone; since the cache was already checked
                // above, this returns whatever the cache yields for the id.
                return Cache.TryGetCacheObject<T>(id);
            case GalsanexDataType.Setting:
                return await LookupGalsanexEntity<T>(id);
            case GalsanexDataType.Attachment:
                return (T?)(object?)await AttachmentSqlHelper.Lookup(this, id);
            case GalsanexDataType.TraitData:
            {
                // The owning record id is derived from the trait data id, and the record is looked
                // up recursively so it also goes through the cache and disposal checks.
                var owner = await LookupAsync<Record>(GetRecordIdFromTraitDataId(id));
                // Record data is fetched only when the owner has none loaded yet, so that its
                // trait data values can be searched by id.
                if (owner != null && owner.CachedTraitData == null)
                    await owner.FetchRecordData();
                return owner?.CachedTraitData?.Values.OfType<T>().FirstOrDefault(x => x.Id == id);
            }
            case GalsanexDataType.ProjectUser:
            case GalsanexDataType.MetaData:
                throw new NotSupportedException($"Lookup of {typeof(T).Name} is not supported");
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
