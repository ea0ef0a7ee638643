/*
 * Maps a trait record to the "galsanex_trait" datasync table, with its owner ID and data-type tag
 * passed to the metadata base class; the positional constructor and Deconstruct share one order of
 * Name, DataType, ValueType and OwnedById.
 */
namespace Galsanex.Storage.Model.Entity
{
    [Microsoft.Datasync.Client.DataTable("galsanex_trait")]
    internal record TraitEntity : global::Galsanex.Storage.Model.MetaData.GalsanexEntityWithMetaData<global::Galsanex.Storage.Model.MetaData.TraitMetaData>, System.IEquatable<global::Galsanex.Storage.Model.Entity.TraitEntity>
    {
        /// <summary>
        /// OwnedById goes to the base constructor with GalsanexDataType.Trait. Description and
        /// RelatedRecordTypeId are set only through init.
        /// </summary>
        public TraitEntity(string Name, int DataType, int? ValueType, string OwnedById) : base(GalsanexDataType.Trait, OwnedById)
        {
            this.Name = Name;
            this.DataType = DataType;
            this.ValueType = ValueType;
        }
        public string Name { get; init; }
        [Newtonsoft.Json.JsonProperty("dataType")]
        public int DataType { get; init; }
        [Newtonsoft.Json.JsonProperty("valueType")]
        public int? ValueType { get; init; }
        /// <summary>
        /// Fills empty strings, zero and a null ValueType so that instances can be built without
        /// arguments.
        /// </summary>
        internal TraitEntity() : this(string.Empty, 0, null, string.Empty)
        {
        }
        public string Description { get; init; }
        [Newtonsoft.Json.JsonProperty("relatedRecordTypeId")]
        public string RelatedRecordTypeId { get; init; }
        /// <summary>
        /// Type is only an enum view over DataType, which is already serialized as "dataType", so
        /// skipping it keeps the value from being written twice.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public global::Galsanex.Storage.Model.DataType Type
        {
            get => ((global::Galsanex.Storage.Model.DataType)DataType);
            init => DataType = ((int)value);
        }
        /// <summary>
        /// OwnedById comes from the base class, so this mirrors the constructor's parameter order
        /// exactly.
        /// </summary>
        public void Deconstruct(out string Name, out int DataType, out int? ValueType, out string OwnedById)
        {
            Name = this.Name;
            DataType = this.DataType;
            ValueType = this.ValueType;
            OwnedById = this.OwnedById;
        }
    }
}
