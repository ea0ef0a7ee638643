/*
 * Joins one record type with one trait, carrying per-pair settings such as sort order, metadata
 * flags and an optional related record type. An instance can hold the linked RecordType and Trait
 * objects or only their ids, as after JSON deserialization. The id properties read the linked
 * object first and the stored id second. CopyTo and UpdateTrait return new instances through
 * record with-expressions. OnUpdate and SetIds instead change the private fields of the existing
 * instance, when storage reports new entity values or an insert. Static helpers gather hidden
 * traits, or the traits shared by several record types.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Galsanex.Storage.Data;
using Galsanex.Storage.Model.Entity;
using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.Mutable;

namespace Galsanex.Storage.Model
{
    public sealed record RecordTypeTrait : GalsanexData, IRecordTypeTrait
    {
        private int? _sortOrder;

        private RecordTypeTraitMetaData? _metaData;

        private string? _relatedRecordTypeId;

        private string? _recordTypeId;

        private string? _traitId;

        /// <summary>
        /// Builds from a stored entity. It throws InvalidOperationException when the entity's
        /// record type id or trait id differs from the objects given, so a loaded instance never
        /// links objects that disagree with its ids.
        /// </summary>
        internal RecordTypeTrait(RecordTypeTraitEntity entity, RecordType recordType, Trait trait, ICachedDataStorage storage)
            : base(entity, storage)
        {
            if (entity.RecordTypeId != recordType.Id)
            {
                throw new InvalidOperationException("RecordType must match RecordType.RecordTypeId");
            }

            if (entity.TraitId != trait.Id)
            {
                throw new InvalidOperationException("Trait must match RecordTypeTrait.TraitId");
            }

            InternalRecordType = recordType;
            InternalTrait = trait;
        }

        /// <summary>
        /// With no id, or an empty one, the id is derived from the trait's name. The record type
        /// and trait ids are then read from the linked objects rather than stored.
        /// </summary>
        public RecordTypeTrait(RecordType recordType, Trait trait, IProjectUser? ownedBy = null, string? id = default)
            : base(GalsanexDataType.RecordTypeTrait, ownedBy, GenerateRecordTypeTraitId(id, trait))
        {
            InternalRecordType = recordType;
            InternalTrait = trait;
        }

        /// <summary>
        /// Only ids come from JSON, so the linked objects stay null and RecordTypeId and TraitId
        /// answer from the stored ids.
        /// </summary>
        [JsonConstructor]
        private RecordTypeTrait(string recordTypeId, string traitId, string id)
            : base(GalsanexDataType.RecordTypeTrait, (string?)null, id, null)
        {
            _recordTypeId = recordTypeId;
            _traitId = traitId;

            InternalRecordType = null;
            InternalTrait = null;
        }

        public override string ToString()
        {
            // Shows the id and a display name: the metadata's name override, else the trait's
            // name, else the trait id. With id "color", no metadata and a trait named "Color", the
            // result is "color:Color".
            return $"{Id}:{MetaData?.NameOverride ?? Trait?.Name ?? TraitId}";
        }

        /// <summary>
        /// Takes the base hash rather than one computed over all of this record's members.
        /// </summary>
        public override int GetHashCode() => base.GetHashCode();

        [JsonIgnore]
        public RecordType? RecordType => InternalRecordType;

        public string RecordTypeId
        {
            // A linked record type wins over the stored id, so a copy re-pointed at another record
            // type reports that type's id.
            get => InternalRecordType?.Id ?? _recordTypeId ?? RecordType.Id;
            internal init => _recordTypeId = value;
        }

        [JsonProperty("sortOrder")]
        public int? SortOrder
        {
            get => _sortOrder;
            init => _sortOrder = value;
        }

        /// <summary>
        /// IsLabel, Required and Hidden all read false when there is no metadata.
        /// </summary>
        public bool IsLabel => MetaData?.Label ?? false;

        public RecordTypeTraitMetaData? MetaData
        {
            get => _metaData;
            init => _metaData = value;
        }

        public string? RelatedRecordTypeId
        {
            // Uses the same fallback as RecordTypeId: the related object's id first, then the
            // stored id, which may be null.
            get => RelatedRecordType?.Id ?? _relatedRecordTypeId;
            init => _relatedRecordTypeId = value;
        }

        internal RecordType? RelatedRecordType { get; init; }

        [JsonIgnore]
        public bool Required => MetaData?.Required ?? false;

        /// <summary>
        /// The type the values of this trait are stored as, which decides where its data is looked for.
        /// </summary>
        internal Type TraitTypeName => typeof(TraitData.TraitDataBase);

        [JsonIgnore]
        public bool Hidden => MetaData?.Hidden ?? false;

        [JsonIgnore]
        public Trait? Trait => InternalTrait;

        public string TraitId
        {
            get => InternalTrait?.Id ?? _traitId ?? Trait.Id;
            internal init => _traitId = value;
        }

        /// <summary>
        /// A record type or trait that is not loaded counts as active; only a loaded, inactive one
        /// makes this false.
        /// </summary>
        internal override bool AllExistingRelatedObjectsAreActive => (InternalRecordType?.IsActive ?? true) && (InternalTrait?.IsActive ?? true);

        [JsonIgnore]
        internal RecordType? InternalRecordType { get; set; }

        [JsonIgnore]
        internal Trait? InternalTrait { get; set; }

        /// <summary>
        /// Passing null as the id forces a fresh id from the trait's name. The copy is then pointed
        /// at the new record type through both the object and the stored id.
        /// </summary>
        public static RecordTypeTrait CopyTo(RecordTypeTrait recordTypeTrait, RecordType recordType) => recordTypeTrait.Copy(GenerateRecordTypeTraitId(null, recordTypeTrait.Trait)) with
        {
            InternalRecordType = recordType,
            _recordTypeId = recordType.Id,
        };

        public RecordTypeTrait CopyToForm(RecordType recordType) => CopyTo(this, recordType);

        public RecordTypeTrait UpdateTrait(Trait updateTo)
        {
            // A change of data type or value type is refused only while this link is active; an
            // inactive one may take any trait. The result is a new instance, and this one is left
            // unchanged.
            if (Trait.DataType != updateTo.DataType || Trait.ValueType != updateTo.ValueType)
            {
                if (IsActive)
                {
                    throw new InvalidOperationException("Cannot change the trait data type on an existing form trait");
                }
            }

            return this with { InternalTrait = updateTo };
        }

        internal static string? GenerateRecordTypeTraitId(string? id, Trait trait)
        {
            if (!string.IsNullOrEmpty(id))
            {
                return id;
            }

            var label = trait.Name;
            return JsonSerializeHelper.NormalizeId(label, true, true);
        }

        internal override bool OnUpdate(GalsanexEntity data, ICachedDataStorage storage)
        {
            // The entity must be a RecordTypeTraitEntity, or the cast throws. Each id check runs
            // only when the matching linked object is loaded.
            var formFieldEntity = (RecordTypeTraitEntity)data;
            if (RecordType != null && RecordTypeId != formFieldEntity.RecordTypeId)
            {
                throw new InvalidOperationException("RecordTypeId cannot be changed on RecordTypeTrait after initialization");
            }

            if (Trait != null && TraitId != formFieldEntity.TraitId)
            {
                throw new InvalidOperationException("TraitId cannot be changed on RecordTypeTrait after initialization");
            }

            var newData = formFieldEntity.DeserializeMetaData();
            // Metadata, sort order and related record type id are the only fields refreshed. If
            // all three equal the entity's values, nothing is written, and false tells the caller
            // there was no change.
            if (newData == _metaData && _sortOrder == formFieldEntity.SortOrder && _relatedRecordTypeId == formFieldEntity.RelatedRecordTypeId)
            {
                // Nothing changed.
                return false;
            }

            _sortOrder = formFieldEntity.SortOrder;
            _metaData = newData;
            _relatedRecordTypeId = formFieldEntity.RelatedRecordTypeId;
            return true;
        }

        public MutableRecordTypeTrait ToEditableObject() => new(this);

        internal void SetIds(RecordTypeTrait inserted)
        {
            // Record type and trait ids are replaced only when this instance already stored them,
            // as one built from JSON does. The related record type id and the id are always taken
            // from the inserted copy, even when null.
            if (_recordTypeId != null)
            {
                _recordTypeId = inserted.RecordTypeId;
            }

            if (_traitId != null)
            {
                _traitId = inserted.TraitId;
            }

            _relatedRecordTypeId = inserted.RelatedRecordTypeId;
            SetId(inserted.Id);
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            // The base appends its own members and returns true when it wrote any, which is when a
            // separator is needed before this type's members. Returning true reports that members
            // were written.
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }

            builder.Append("RecordType = ");
            builder.Append(RecordType);
            builder.Append(", RecordTypeId = ");
            builder.Append(RecordTypeId);
            builder.Append(", SortOrder = ");
            builder.Append(SortOrder);
            builder.Append(", IsLabel = ");
            builder.Append(IsLabel);
            builder.Append(", MetaData = ");
            builder.Append(MetaData);
            builder.Append(", RelatedRecordTypeId = ");
            builder.Append(RelatedRecordTypeId);
            builder.Append(", Required = ");
            builder.Append(Required);
            builder.Append(", Hidden = ");
            builder.Append(Hidden);
            builder.Append(", Trait = ");
            builder.Append(Trait);
            builder.Append(", TraitId = ");
            builder.Append(TraitId);
            return true;
        }

        /// <summary>
        /// The hidden record type traits of every given record type.
        /// </summary>
        public static async Task<IReadOnlyList<RecordTypeTrait>> GetHiddenTraits(IEnumerable<RecordType> recordTypes)
        {
            // Record types are read one after another. The hidden traits keep the order of the
            // record types and of each type's list, so the same trait id can appear once per
            // record type.
            var hidden = new List<RecordTypeTrait>();
            foreach (var recordType in recordTypes)
            {
                hidden.AddRange((await recordType.FetchRecordTypeTraits().ConfigureAwait(false)).Where(t => t.Hidden));
            }

            return hidden;
        }

        /// <summary>
        /// The record type traits of the first record type whose trait every other given record type
        /// has too, in the first type's order; none for no record types.
        /// </summary>
        public static async Task<IReadOnlyList<RecordTypeTrait>> GetMatchingTraitsAsync(IReadOnlyList<RecordType> recordTypes, Template.ITemplateStorage storage)
        {
            if (recordTypes.Count == 0)
            {
                return Array.Empty<RecordTypeTrait>();
            }

            // Each later record type narrows the first one's list through a hash set of its trait
            // ids. With traits [x, y, z], then [y, x], then [x], the list becomes [x, y] and
            // finally [x].
            var matching = (await storage.GetRecordTypeTraits(recordTypes[0]).ConfigureAwait(false)).ToList();
            foreach (var recordType in recordTypes.Skip(1))
            {
                var traitIds = (await storage.GetRecordTypeTraits(recordType).ConfigureAwait(false)).Select(t => t.TraitId).ToHashSet();
                matching.RemoveAll(t => !traitIds.Contains(t.TraitId));
            }

            return matching;
        }
    }
}
