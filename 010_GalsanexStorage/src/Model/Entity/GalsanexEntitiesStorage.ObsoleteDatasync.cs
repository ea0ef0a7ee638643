using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Web;

using Microsoft.Datasync.Client;

using Newtonsoft.Json;

using Galsanex.Storage.Model.Helpers;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitData;

#pragma warning disable CA2208
#pragma warning disable IDE0004
#pragma warning disable IDE1006

namespace Galsanex.Storage.Model.Entity
{
    /***** DATA ENTITIES *****/
    /// <summary>
    /// Entity that represents a concrete instance of some trait.
    /// </summary>
    internal record TraitDataEntity : GalsanexEntityBase, ITraitData, IGalsanexData
    {
        /* CONSTRUCTORS */
        /// <summary>
        /// Default constructor that takes the value and the ID as a JSON array.
        /// </summary>
        /// <param name="traitId">The ID of the Trait to which this data belongs.</param>
        /// <param name="updated">The timestamp when this trait data was last updated, represented as milliseconds UTC unix time.</param>
        /// <param name="version">The version of the entity.</param>
        /// <param name="type">The Trait data type of the data value.</param>
        /// <param name="valuesArrayJson">The values of this instance of Trait Data as a JSON-array list.</param>
        /// <param name="id">The ID of this entity. If omitted, will be generated based on the content.</param>
        /// <param name="deleted">If true, states that this entity should (virtually) be deleted.</param>
        [JsonConstructor]
        public TraitDataEntity(string traitId, long updated, int version, int type, string valuesArrayJson, string id = null, bool deleted = false) : base(GalsanexDataType.TraitData, id)
        {
            // The ID goes to the base constructor, and the rest is stored as given without
            // validation.
            TraitId = traitId;
            // Updated is milliseconds since the Unix epoch and UpdatedAt converts it back. Create
            // truncates to whole milliseconds, so a sub-millisecond part of the timestamp is lost
            // on the round trip.
            Updated = updated;
            Version = version;
            Type = type;
            // This constructor stores the JSON text as-is. The Array overload serializes its
            // values through SerializeValues first, and Create goes through
            // MetaDataBase.Serialize. HasValues counts null, an empty string and exactly "[]" as
            // having no values.
            ValuesArrayJson = valuesArrayJson;
            // Deleted defaults to false and, like Updated and Version, is skipped on write when it
            // holds its default value.
            Deleted = deleted;
        }
        /// <summary>
        /// Constructor that takes the values as some array.
        /// </summary>
        /// <param name="traitId">The ID of the Trait to which this data belongs.</param>
        /// <param name="updated">The timestamp when this trait data was last updated, represented as milliseconds UTC unix time.</param>
        /// <param name="version">The version of the entity.</param>
        /// <param name="type">The Trait data type of the data value.</param>
        /// <param name="valuesArrayJson">An array object of values that may be serialized as part of this instance.</param>
        /// <param name="id">The ID of this entity. If omitted, will be generated based on the content.</param>
        /// <param name="deleted">If true, states that this entity should (virtually) be deleted.</param>
        public TraitDataEntity(string traitId, long updated, int version, int type, Array valuesArrayJson, string id = null, bool deleted = false) : this(traitId, updated, version, type, SerializeValues(valuesArrayJson), id, deleted) { }



        /* METHODS */
        /// <inheritdoc/>
        public object?[] GetValues()
        {
            // Null and the literal "[]" skip deserialization. A null result, such as from JSON
            // "null", falls back to an empty array, so callers never receive null. Elements come
            // back untyped from Json.NET: integers as Int64, decimals as Double, and nested arrays
            // or objects as JArray or JObject.
            if (ValuesArrayJson is null || ValuesArrayJson == "[]") return Array.Empty<object>();
            else return (JsonConvert.DeserializeObject<object[]?>(ValuesArrayJson)) ?? Array.Empty<object>();
        }

        /// <summary>
        /// Static serialization method for converting this TraitDataEntity's values to their JSON equivalent.
        /// </summary>
        /// <param name="values">The Array of values to serialize.</param>
        /// <returns>A JSON-formatted list containing the generic objects given.</returns>
        public static string SerializeValues(System.Array values) => MetaDataBase.Serialize(values);

        /// <summary>
        /// Static constructor for trait entities.
        /// </summary>
        /// <param name="traitId">The ID of the Trait to which this data belongs.</param>
        /// <param name="updatedAt">The timestamp when this trait data was last updated.</param>
        /// <param name="version">The version of the Entity.</param>
        /// <param name="type">The Trait DataType.</param>
        /// <param name="values">The typed version of the Trait data values of this set.</param>
        /// <param name="displayText">An additional display text that this Trait Data has taken, e.g., if this data is actually another reference an option value or record name.</param>
        /// <param name="id">The ID of this entity. If omitted, will be generated based on the content.</param>
        /// <param name="deleted">If true, states that this entity should (virtually) be deleted.</param>
        /// <returns>A new TraitDataEntity instance with the given values filled in.</returns>
        public static TraitDataEntity Create(string traitId, DateTimeOffset updatedAt, int version, DataType type, Array values, string displayText, string id = null, bool deleted = false)
            => new TraitDataEntity(traitId, updatedAt.ToUnixTimeMilliseconds(), version, (int)type, MetaDataBase.Serialize(values.OfType<object>().ToArray()), id, deleted){ DisplayText = displayText };





        /* PROPERTIES */
        /// <summary>
        /// Returns if this tag actually has a nonempty array of values.
        /// </summary>
        [JsonIgnore]
        public bool HasValues => !string.IsNullOrEmpty(ValuesArrayJson) && ValuesArrayJson != "[]";

        /// <summary>
        /// Getter and setter for the Trait DataType of this TraitData Entity, stored as a number (but is actually a <see cref="DataType"/>).
        /// </summary>
        public int Type { get; set; }
        /// <summary>
        /// The time that this trait was updated, as milliseconds UTC since the UNIX epoch.
        /// </summary>
        [JsonProperty("time", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public long Updated { get; set; }
        /// <summary>
        /// Contains the actual data of the trait.
        /// </summary>
        [JsonProperty("values"), JsonConverter(typeof(JsonStringConverter))]
        public string? ValuesArrayJson { get; set; }
        /// <summary>
        /// Returns the version of the TraitData.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public int Version { get; set; }
        /// <summary>
        /// Indicates whether the data is marked as deleted if it would have been queried to the server.
        /// </summary>
        [JsonProperty("deleted", DefaultValueHandling = DefaultValueHandling.IgnoreAndPopulate)]
        public bool Deleted { get; set; }
        /// <summary>
        /// Gets and inits the additional display text of this piece of trait data, if it has any.
        /// </summary>
        [JsonProperty("text", NullValueHandling = NullValueHandling.Ignore)]
        public string? DisplayText { get; set; }
        
        /// <inheritdoc/>
        [JsonIgnore]
        public DataType DataType
        {
            // Type is the stored and serialized field, and this JsonIgnore view reads and writes
            // that same int. The cast does not check the value, so an int outside DataType's
            // defined members comes back as an undefined enum value.
            get => (DataType)Type;
            set => Type = (int)value;
        }
        /// <inheritdoc />
        [JsonIgnore]
        public DateTimeOffset UpdatedAt => DateTimeOffset.FromUnixTimeMilliseconds(Updated);
        /// <summary>
        /// Returns the ID of the Trait of which this instance of Trait Data is an instance.
        /// </summary>
        [JsonProperty("traitId")]
        public string TraitId { get; set; }
    }



    /***** TEMPLATE ENTITIES *****/
    /// <summary>
    /// Entity that represents TemplateData in the datasync service.
    /// </summary>
    [DataTable("galsanex_template_data")]
    internal record TemplateDataEntity : GalsanexEntityWithMetaData<MetaDataBase>
    {
        /* CONSTRUCTORS */
        /// <summary>
        /// Default constructor for a TemplateData entity.
        /// </summary>
        /// <param name="Type">The TemplateDataType of this entity.</param>
        /// <param name="OwnedById">The ID of the Organization that owns this tag.</param>
        public TemplateDataEntity(int Type, string OwnedById) : base(GalsanexDataType.TemplateData, OwnedById) {
            // OwnedById goes to the base constructor together with GalsanexDataType.TemplateData,
            // and only the type is assigned here. Index, TraitId and RecordTypeId stay null unless
            // set through init.
            this.Type = Type;
        }
        /// <summary>
        /// Parameterless constructor that fills in empty defaults.
        /// </summary>
        internal TemplateDataEntity() : this(0, string.Empty) { }



        /* METHODS */
        /// <summary>
        /// Deconstructs this template data into its constructor values.
        /// </summary>
        public void Deconstruct(out int Type, out string OwnedById)
        {
            // This mirrors the constructor's parameter order. Index, TraitId and RecordTypeId are
            // not part of the deconstruction.
            Type = this.Type;
            OwnedById = this.OwnedById;
        }





        /* PROPERTIES */
        /// <summary>
        /// Returns and sets the type ID for this template data.
        /// </summary>
        public int Type { get; init; }
        /// <summary>
        /// Returns and sets the value of this TemplateData as a TemplateDataType.
        /// </summary>
        [JsonIgnore]
        public TemplateDataType DataType
        {
            // This is a JsonIgnore view over the serialized Type int. The cast is unchecked, so
            // any int round-trips, even one that is not a defined TemplateDataType.
            get => (TemplateDataType)Type;
            init => Type = (int)value;
        }
        /// <summary>
        /// Getter and setter for the 'index'-field that marks the Trait's position in the Template.
        /// </summary>
        public long? Index { get; init; }

        /// <summary>
        /// Getter and setter for the TraitID of this template data.
        /// </summary>
        [JsonProperty("traitId")]
        public string? TraitId { get; init; }
        /// <summary>
        /// Getter and setter for the RecordTypeID of this template data (in the event that it is StepData).
        /// </summary>
        [JsonProperty("recordTypeId")]
        public string? RecordTypeId { get; init; }
    }
}
