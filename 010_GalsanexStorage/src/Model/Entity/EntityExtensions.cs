using Newtonsoft.Json.Linq;

using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Storage.Model.Entity;

internal static class EntityExtensions
{
    /// <summary>
    /// Drops sub-millisecond ticks by round-tripping through Unix milliseconds, so 12:00:00.1234567
    /// becomes 12:00:00.123. The result carries the machine's local offset, not the input's offset.
    /// </summary>
    public static DateTimeOffset ToMillisecondPrecision(this DateTimeOffset dateTime)
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(dateTime.ToUnixTimeMilliseconds()).ToLocalTime();
    }

    /// <summary>
    /// Selects the wrapper class from entity.DataType, and any unlisted type falls back to
    /// GenericTraitData. Only the Link case touches storage.
    /// </summary>
    public static async Task<TraitDataBase> ToStrongType(this TraitDataEntity entity, Trait trait, ICachedDataStorage storage)
    {
        // For Link, the first string value is taken as the target record id and looked up, and an
        // entity with no values gets a null target. If values exist but none of them is a string,
        // First throws.
        return entity.DataType switch
        {
            DataType.String => new StringTraitData(entity, trait, storage),
            DataType.Number => new NumberTraitData(entity, trait, storage),
            DataType.Decimal => new DecimalTraitData(entity, trait, storage),
            DataType.Bool => new BoolTraitData(entity, trait, storage),
            DataType.DateTime => new DateTimeTraitData(entity, trait, storage),
            DataType.Link => new LinkTraitData(entity, trait, storage, entity.HasValues ? await storage.LookupAsync<Record>(entity.GetValues().OfType<string>().First()) : null),
            DataType.GeoSpatial => new GeoSpatialTraitData(entity, trait, storage),
            DataType.Blob => new BlobTraitData(entity, trait, storage),
            DataType.Attachment => new AttachmentTraitData(entity, trait, storage),
            _ => new GenericTraitData(entity, trait, storage),
        };
    }

    /// <summary>
    /// Tests the entity against each known type in turn. It returns null when a required referenced
    /// record type is missing locally, and the same goes for a missing trait on a record type
    /// trait. An unrecognised entity type throws ArgumentOutOfRangeException.
    /// </summary>
    internal static async Task<GalsanexObject> ToDomainObject(this GalsanexEntityBase entity, ICachedDataStorage storage)
    {
        if (entity is RecordTypeTraitEntity formTraitEntity)
        {
            var form = await storage.LookupAsync<RecordType>(formTraitEntity.RecordTypeId);
            var trait = await storage.LookupAsync<Trait>(formTraitEntity.TraitId);
            // Either foreign key being absent logs an error and yields null rather than throwing,
            // so callers must expect null despite the non-nullable return type.
            if (form == null || trait == null)
            {
                storage.Logger.Error("Record Type Trait references foreign keys that do not exist locally");
                return null;
            }

            return new RecordTypeTrait(formTraitEntity, form, trait, storage);
        }
        else if (entity is TemplateDataEntity formDataEntity) return new TemplateData(formDataEntity, storage);
        else if (entity is TraitEntity traitEntity) return new Trait(traitEntity, storage);
        else if (entity is RecordTypeEntity formEntity) return new RecordType(formEntity, storage);
        else if (entity is RecordEntity recordEntity)
        {
            // A record cannot be built without its record type, so a missing one is logged and
            // null is returned.
            var form = await storage.LookupAsync<RecordType>(recordEntity.RecordTypeId);
            if (form == null)
            {
                storage.Logger.Error("Record references record type that does not exist locally");
                return null;
            }

            return new Record(recordEntity, form, storage);
        }
        else if (entity is SettingEntity settingEntity) return new Setting(settingEntity, storage);
        else if (entity is AttachmentEntity attachmentEntity) return new Attachment(attachmentEntity, storage);
        else if (entity is LinkEntity linkEntity) return new Link(linkEntity, storage);
        else if (entity is TraitDataEntity traitDataEntity)
        {
            var trait = await storage.LookupAsync<Trait>(traitDataEntity.TraitId);
            // Trait data whose trait is missing is still returned rather than dropped. Its wrapper
            // receives a placeholder trait made from the data's trait id and data type, and that
            // placeholder is disposed at once. The warning describes this as marking the data
            // deleted.
            if (trait == null)
            {
                storage.Logger.Warn($"Trait data being marked as deleted since trait {traitDataEntity.Id} does not exist");
                trait = new Trait(traitDataEntity.TraitId, traitDataEntity.DataType, null, null, traitDataEntity.TraitId);
                trait.Dispose();
            }

            // Both the real trait and the placeholder pass through the same typed-wrapper
            // selection.
            return await traitDataEntity.ToStrongType(trait, storage);
        }
        else if (entity is ProjectUserEntity projectUserEntity) return new ProjectUser(projectUserEntity);
        throw new ArgumentOutOfRangeException(nameof(entity));
    }

    /// <summary>
    /// Returns the wrapped entity as it is, with no stamping; the generic ToEntity may refresh
    /// Updated instead.
    /// </summary>
    public static TraitDataEntity ToEntity(this TraitDataBase traitData)
    {
        return traitData.Entity;
    }

    /// <summary>
    /// Freezes the mutable object first, then applies the same conversion and stamping as for
    /// immutable objects.
    /// </summary>
    public static GalsanexEntityBase ToEntity<T>(this IMutableGalsanexObject<T> mutableData, string? currentUserId = null, ChangeType? changeType = null) where T : GalsanexObject
    {
        return mutableData.ToImmutableObject().ToEntity(currentUserId, changeType);
    }

    /// <summary>
    /// Pairs the entity type with the id, so two entities of different types that share an id still
    /// produce distinct keys.
    /// </summary>
    public static (GalsanexDataType, string) ToKey(this IGalsanexData entity)
    {
        return (entity.EntityType, entity.Id);
    }

    /// <summary>
    /// The change type drives stamping. Insert sets the owner to the current user and LocalCreated
    /// to now. Any non-null change type sets UpdatedById to the current user and LocalUpdated to
    /// now. Null keeps the stored values and fills a missing owner or updater from currentUserId.
    /// </summary>
    public static GalsanexEntityBase ToEntity<T>(this T dataObject, string? currentUserId = null, ChangeType? changeType = null) where T : GalsanexObject
    {
        // With no user supplied, the object's own OwnedById is used. If that is also empty, an
        // Insert or Update throws, except for a Setting whose type is Offline.
        if (string.IsNullOrEmpty(currentUserId))
        {
            if (dataObject is GalsanexData galsanexData) currentUserId = galsanexData.OwnedById;
            if (string.IsNullOrEmpty(currentUserId) && changeType is ChangeType.Insert or ChangeType.Update && (dataObject as Setting)?.Type != SettingType.Offline)
            {
                throw new InvalidOperationException("User must be specified if updating or inserting");
            }
        }

        // Link, Attachment and ProjectUser results get no user or time stamping. Setting and trait
        // data copy their existing entity with `with`, and trait data stores Updated as Unix
        // milliseconds. A record has its extent computed and deconstructed into the Min/Max
        // columns first. A record style equal to StyleMetaData.Empty is stored as null, and a Read
        // role is stored as a null role string. Any other object type throws ArgumentException.
        return dataObject switch
        {
            RecordType formEntity => new RecordTypeEntity
            {
                MetaDataString = formEntity.MetaData?.Serialize(),
                Description = formEntity.Description,
                GroupParentId = formEntity.GroupParentId,
                Name = formEntity.Name,
                Style = formEntity.Style,
                SubsectionParentId = formEntity.SubsectionParentId,
                Id = formEntity.Id,
                ReservedName = formEntity.ReservedName,
                OwnedById = changeType == ChangeType.Insert ? currentUserId : formEntity.OwnedById ?? currentUserId,
                LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : formEntity.LocalCreated,
                UpdatedById = changeType is null ? formEntity.UpdatedById ?? currentUserId : currentUserId,
                LocalUpdated = changeType != null ? DateTimeOffset.Now.ToMillisecondPrecision() : formEntity.LocalUpdated
            },
            Trait fieldTraitEntity => new TraitEntity
            {
                ValueType = fieldTraitEntity.ValueType,
                Name = fieldTraitEntity.Name,
                Type = fieldTraitEntity.DataType,
                Description = fieldTraitEntity.Description,
                RelatedRecordTypeId = fieldTraitEntity.RelatedRecordTypeId,
                MetaDataString = fieldTraitEntity.MetaData?.Serialize(),
                Id = fieldTraitEntity.Id,
                ReservedName = fieldTraitEntity.ReservedName,
                OwnedById = changeType == ChangeType.Insert ? currentUserId : fieldTraitEntity.OwnedById ?? currentUserId,
                LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : fieldTraitEntity.LocalCreated,
                UpdatedById = changeType is null ? fieldTraitEntity.UpdatedById ?? currentUserId : currentUserId,
                LocalUpdated = changeType != null ? DateTimeOffset.Now.ToMillisecondPrecision() : fieldTraitEntity.LocalUpdated

            },
            RecordTypeTrait recordTypeTrait => new RecordTypeTraitEntity
            {
                Id = recordTypeTrait.Id,
                ReservedName = recordTypeTrait.ReservedName,
                OwnedById = changeType == ChangeType.Insert ? currentUserId : recordTypeTrait.OwnedById ?? currentUserId,
                LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : recordTypeTrait.LocalCreated,
                UpdatedById = changeType is null ? recordTypeTrait.UpdatedById ?? currentUserId : currentUserId,
                LocalUpdated = changeType != null ? DateTimeOffset.Now.ToMillisecondPrecision() : recordTypeTrait.LocalUpdated,
                MetaDataString = recordTypeTrait.MetaData?.Serialize(),
                RelatedRecordTypeId = recordTypeTrait.RelatedRecordTypeId,
                RecordTypeId = recordTypeTrait.RecordTypeId,
                SortOrder = recordTypeTrait.SortOrder,
                TraitId = recordTypeTrait.TraitId,
            },
            TemplateData templateData => new TemplateDataEntity
            {
                Id = templateData.Id,
                ReservedName = templateData.ReservedName,
                OwnedById = changeType == ChangeType.Insert ? currentUserId : templateData.OwnedById ?? currentUserId,
                LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : templateData.LocalCreated,
                UpdatedById = changeType is null ? templateData.UpdatedById ?? currentUserId : currentUserId,
                LocalUpdated = changeType != null ? DateTimeOffset.Now.ToMillisecondPrecision() : templateData.LocalUpdated,
                RecordTypeId = templateData.RecordTypeId,
                TraitId = templateData.TraitId,
                Index = templateData.Index,
                DataType = templateData.DataType,
                MetaDataString = templateData.MetaData == null ? null : MetaDataBase.Serialize(templateData.MetaData)
            },
            Record recordEntity => recordEntity.ComputeExtent() switch
            {
                var (minX, minY, maxX, maxY) => new RecordEntity(recordEntity.RecordTypeId, recordEntity.Name, recordEntity.TraitDataJson, recordEntity.Date, recordEntity.OwnedById)
                {
                    Id = recordEntity.Id,
                    ReservedName = recordEntity.ReservedName,
                    OwnedById = changeType == ChangeType.Insert ? currentUserId : recordEntity.OwnedById ?? currentUserId,
                    LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : recordEntity.LocalCreated,
                    UpdatedById = changeType is null ? recordEntity.UpdatedById ?? currentUserId : currentUserId,
                    LocalUpdated = changeType != null ? DateTimeOffset.Now.ToMillisecondPrecision() : recordEntity.LocalUpdated,
                    Archived = recordEntity.Archived,
                    MaxX = maxX,
                    MinX = minX,
                    MaxY = maxY,
                    MinY = minY,
                    MetaDataString = recordEntity.MetaData?.Serialize(),
                    Style = recordEntity.Style == StyleMetaData.Empty ? null : recordEntity.Style,
                    SubsectionParentId = recordEntity.SubsectionParentId,
                    Name = recordEntity.Name
                }
            },
            Link linkEntity => new LinkEntity(linkEntity.RecordTypeTraitId, linkEntity.RecordId, linkEntity.TargetRecordId, linkEntity.Index)
            {
                Id = linkEntity.Id
            },
            Setting settingsEntity => settingsEntity.Entity with
            {
                LocalUpdated = changeType is null ? settingsEntity.LocalUpdated : DateTimeOffset.Now.ToMillisecondPrecision(),
                LocalCreated = changeType == ChangeType.Insert ? DateTimeOffset.Now.ToMillisecondPrecision() : settingsEntity.LocalCreated,
                OwnedById = changeType == ChangeType.Insert ? currentUserId : settingsEntity.OwnedById ?? currentUserId,
                UpdatedById = changeType is null ? settingsEntity.UpdatedById ?? currentUserId : currentUserId,
            },
            TraitDataBase traitData => traitData.Entity with
            {
                Updated = changeType is null ? traitData.Entity.Updated : DateTimeOffset.Now.ToUnixTimeMilliseconds(),
            },
            Attachment attachmentEntity => attachmentEntity.Entity,
            ProjectUser projectUserEntity => new ProjectUserEntity(projectUserEntity.Id, projectUserEntity.Name, projectUserEntity.Email, projectUserEntity.Role == Role.Read ? null : projectUserEntity.Role.ToString()),
            _ => throw new ArgumentException($"Unexpected data object type {dataObject.GetType()}", nameof(dataObject)),
        };
    }

    /// <summary>
    /// Computes the extent for the geospatial values in <paramref name="record"/>.
    /// </summary>
    /// <param name="record">The record.</param>
    /// <returns>The minimum x,y and maximum x,y extent for the record.</returns>
    public static (double? minX, double? minY, double? maxX, double? maxY) ComputeExtent(this IRecord record)
    {
        // The bounds stay null until a geospatial value sets them, so a record with no values
        // reports no extent.
        double? minX = null;
        double? minY = null;
        double? maxX = null;
        double? maxY = null;
        // Set by the mere presence of a geospatial trait, even an empty one. An empty geospatial
        // trait therefore yields an all-null extent instead of falling back to BoundingBox.
        var hasGeo = false;
        foreach (var traitData in record.TraitData.Values)
        {
            if (traitData.DataType == DataType.GeoSpatial)
            {
                hasGeo = true;
                var values = ExtractGeospatialData(traitData);
                foreach (var geospatialValue in values)
                {
                    // Each bound widens on its own. For example, values spanning x 1–3 and x 2–5
                    // give minX 1 and maxX 5.
                    if (minX == null || geospatialValue.MinX < minX) minX = geospatialValue.MinX;
                    if (minY == null || geospatialValue.MinY < minY) minY = geospatialValue.MinY;
                    if (maxX == null || geospatialValue.MaxX > maxX) maxX = geospatialValue.MaxX;
                    if (maxY == null || geospatialValue.MaxY > maxY) maxY = geospatialValue.MaxY;
                }
            }
        }

        // The stored bounding box is used only when the record has no geospatial trait at all.
        if (!hasGeo && record.BoundingBox != null)
        {
            return (record.BoundingBox.MinX, record.BoundingBox.MinY, record.BoundingBox.MaxX, record.BoundingBox.MaxY);
        }

        return (minX, minY, maxX, maxY);
    }

    /// <summary>
    /// The typed geospatial wrappers hand back their arrays directly. Other trait data declared as
    /// geospatial has each raw value converted instead.
    /// </summary>
    public static GeospatialValue[] ExtractGeospatialData(ITraitData traitData)
    {
        if (traitData is GeoSpatialTraitData gtd)
        {
            return gtd.Values;
        }
        else if (traitData is MutableGeospatialTraitData mgtd)
        {
            return mgtd.Values;
        }
        else if (traitData.DataType == DataType.GeoSpatial)
        {
            var geospatialValues = new List<GeospatialValue>();
            foreach (var value in traitData.GetValues())
            {
                // Values may already be GeospatialValue instances or JSON objects from
                // deserialisation. A JObject is mapped to GeospatialValue with Newtonsoft's
                // ToObject.
                if (value is GeospatialValue geospatialValue)
                {
                    geospatialValues.Add(geospatialValue);
                }
                else if (value is JObject jObject)
                {
                    geospatialValues.Add(jObject.ToObject<GeospatialValue>()!);
                }
                else throw new InvalidOperationException($"Unable to convert geospatial value {value}");
            }

            return geospatialValues.ToArray();
        }

        // Trait data of any non-geospatial type cannot be converted and throws.
        throw new InvalidOperationException($"Unable to extract geospatial data from {traitData}");
    }
}
