/*
 * Metadata records for record types, for a trait as placed on a record type, for records and for
 * link traits, each written by Json.NET under short JSON names. Every property is nullable and is
 * left out of the JSON when null, so only values that were set are written. A bool that was never
 * set stays distinct from false. The two types that implement ICustomMetaData both keep their free
 * values under the "custom" key. Being records with init-only properties, instances are filled
 * once when built, changed by copying with `with`, and compared with record equality.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Galsanex.Storage.Model.MetaData
{
    /// <summary>
    /// Metadata that holds free custom values under keys (see CustomMetaDataExtensions).
    /// </summary>
    public interface ICustomMetaData
    {
        /// <summary>
        /// Callers can only read this; the implementing records fill it at creation through an init
        /// accessor.
        /// </summary>
        IReadOnlyDictionary<string, object> CustomMetaData { get; }
    }

    /// <summary>
    /// Metadata of a record type.
    /// </summary>
    public record RecordTypeMetaData : MetaDataBase, ICustomMetaData
    {
        [JsonProperty("workspace", NullValueHandling = NullValueHandling.Ignore)]
        public WorkspaceType? Workspace { get; init; }

        [JsonProperty("layout", NullValueHandling = NullValueHandling.Ignore)]
        public int? Layout { get; init; }

        [JsonProperty("styleOverrideable", NullValueHandling = NullValueHandling.Ignore)]
        public bool? StyleOverrideable { get; init; }

        [JsonProperty("task", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsTask { get; init; }

        [JsonProperty("hiddenTypes", NullValueHandling = NullValueHandling.Ignore)]
        public string[] HiddenTypes { get; init; }

        [JsonProperty("srid", NullValueHandling = NullValueHandling.Ignore)]
        public int? Srid { get; init; }

        [JsonProperty("custom", NullValueHandling = NullValueHandling.Ignore)]
        public IReadOnlyDictionary<string, object> CustomMetaData { get; init; }
    }

    /// <summary>
    /// Metadata of a trait as placed on one record type.
    /// </summary>
    public record RecordTypeTraitMetaData : MetaDataBase
    {
        [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Label { get; init; }

        [JsonProperty("required", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Required { get; init; }

        [JsonProperty("hidden", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Hidden { get; init; }

        [JsonProperty("frozen", NullValueHandling = NullValueHandling.Ignore)]
        public bool? Frozen { get; init; }

        /// <summary>
        /// Written as "name" although the member is NameOverride. Changing the attribute string
        /// changes the stored format, while renaming the member does not.
        /// </summary>
        [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
        public string NameOverride { get; init; }

        [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
        public string DescriptionOverride { get; init; }

        /// <summary>
        /// This property has no JsonProperty attribute. It is written under its member name "Icon",
        /// and the serializer settings decide whether a null is written.
        /// </summary>
        public int? Icon { get; init; }

        [JsonProperty("selectableValues", NullValueHandling = NullValueHandling.Ignore)]
        public string[] SelectableValues { get; init; }

        /// <summary>
        /// Nested metadata objects are written as JSON objects and, like the flags, are dropped
        /// when null. A trait with no default therefore carries no "default" key.
        /// </summary>
        [JsonProperty("default", NullValueHandling = NullValueHandling.Ignore)]
        public DefaultValueMetaData DefaultValue { get; init; }

        [JsonProperty("date", NullValueHandling = NullValueHandling.Ignore)]
        public DateTraitMetaData DateMetaData { get; init; }

        [JsonProperty("decimal", NullValueHandling = NullValueHandling.Ignore)]
        public DecimalTraitMetaData DecimalMetaData { get; init; }

        [JsonProperty("numeric", NullValueHandling = NullValueHandling.Ignore)]
        public NumericTraitMetaData NumericMetaData { get; init; }

        [JsonProperty("relation", NullValueHandling = NullValueHandling.Ignore)]
        public RelationshipMetaData RelationshipMetaData { get; init; }

        [JsonProperty("logic", NullValueHandling = NullValueHandling.Ignore)]
        public ConditionalActionMetaData ConditionalLogic { get; init; }
    }

    /// <summary>
    /// Metadata of a record.
    /// </summary>
    public record RecordMetaData : MetaDataBase, ICustomMetaData
    {
        /// <summary>
        /// Uses the same "custom" key as RecordTypeMetaData, so code working through
        /// ICustomMetaData reads both types the same way.
        /// </summary>
        [JsonProperty("custom", NullValueHandling = NullValueHandling.Ignore)]
        public IReadOnlyDictionary<string, object> CustomMetaData { get; init; }

        [JsonProperty("labelOffset", NullValueHandling = NullValueHandling.Ignore)]
        public LabelOffsetData LabelOffset { get; init; }

        [JsonProperty("taskCompleted", NullValueHandling = NullValueHandling.Ignore)]
        public long? TaskCompletionDate { get; init; }

        [JsonProperty("bulkAddParent", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsBulkAddParent { get; init; }
    }

    /// <summary>
    /// How a link trait picks the records it links to.
    /// </summary>
    public record RelationshipMetaData : MetaDataBase
    {
        [JsonProperty("existingOnly", NullValueHandling = NullValueHandling.Ignore)]
        public bool? ExistingRecordsOnly { get; init; }

        [JsonProperty("newOnly", NullValueHandling = NullValueHandling.Ignore)]
        public bool? NewRecordsOnly { get; init; }

        [JsonProperty("readOnlyWhenPrePopulated", NullValueHandling = NullValueHandling.Ignore)]
        public bool? IsReadOnlyWhenPrePopulated { get; init; }

        [JsonProperty("completesTask", NullValueHandling = NullValueHandling.Ignore)]
        public bool? CompletesTask { get; init; }
    }
}
