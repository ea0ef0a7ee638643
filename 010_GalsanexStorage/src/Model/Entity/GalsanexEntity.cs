/*
 * Defines abstract, immutable record bases for stored entities that Newtonsoft.Json maps to
 * lowercase JSON names. The base record fixes the entity type and an id. The derived record adds
 * local created and updated times, owner and updater ids, a reserved name and a concurrency
 * version. The constructors set defaults, while `init` setters and deserialization can override
 * any property that has one.
 */
using Newtonsoft.Json;
using System;

namespace Galsanex.Storage.Model.Entity
{
    internal abstract record GalsanexEntity : GalsanexEntityBase, IEquatable<GalsanexEntity>
    {
        [JsonProperty("localCreated")]
        public DateTimeOffset LocalCreated
        {
            get => localCreated;
            init => localCreated = value;
        }

        [JsonProperty("localUpdated")]
        public DateTimeOffset LocalUpdated
        {
            get => localUpdated;
            init => localUpdated = value;
        }
        [JsonProperty("ownedBy")]
        public string OwnedById
        {
            get => ownedById;
            init => ownedById = value;
        }

        [JsonProperty("updatedBy")]
        public string UpdatedById
        {
            get => updateById;
            init => updateById = value;
        }

        [JsonProperty("reservedName")]
        public string ReservedName
        {
            get => reservedName;
            init => reservedName = value;
        }

        /// <summary>
        ///     The Datasync standard version, for concurrency control
        /// </summary>
        [JsonProperty("version")]
        public string Version
        {
            get => version;
            init => version = value;
        }

        /// <summary>
        /// Readonly backing fields can be set only in a constructor or through the matching `init`
        /// accessor.
        /// </summary>
        private readonly DateTimeOffset localCreated;
        private readonly DateTimeOffset localUpdated;
        private readonly string ownedById;
        private readonly string updateById;
        private readonly string reservedName;
        private readonly string version;

        /// <summary>
        /// Both owner and updater start as `OwnedById`. `DateTimeOffset.Now` is read twice, so the
        /// two timestamps can differ by a millisecond or more.
        /// </summary>
        protected GalsanexEntity(GalsanexDataType EntityType, string OwnedById = null, string Id = null) : base(EntityType, Id)
        {
            localCreated = DateTimeOffset.Now.ToMillisecondPrecision();
            localUpdated = DateTimeOffset.Now.ToMillisecondPrecision();
            ownedById = OwnedById;
            updateById = OwnedById;
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so `var (type, owner, id) = entity;`
        /// mirrors construction.
        /// </summary>
        public void Deconstruct(out GalsanexDataType EntityType, out string OwnedById, out string Id)
        {
            EntityType = this.EntityType;
            OwnedById = this.OwnedById;
            Id = this.Id;
        }
    }

    internal abstract record GalsanexEntityBase : IGalsanexData, IEquatable<GalsanexEntityBase>
    {
        /// <summary>
        ///     The Id of the object. This is both the database ID, but also is the ID used by the Datasync client to synchronise
        ///     the object between multiple clients.
        /// </summary>
        [JsonProperty("id")]
        public string Id
        {
            get => id;
            init => id = value;
        }

        /// <summary>
        ///     The name of the type used to communicate with Datasync.
        /// </summary>
        public GalsanexDataType EntityType
        {
            // Has no setter, so only the constructor assigns the type.
            get => entityType;
        }

        protected GalsanexEntityBase(GalsanexDataType entityType, string id = null)
        {
            this.entityType = entityType; 
            // Only null triggers a generated id, so an empty string is kept as the id.
            Id = id ?? Helpers.GalsanexId.New();
        }

        private readonly string id;
        private readonly GalsanexDataType entityType;
    }
}
