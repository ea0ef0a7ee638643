using System;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// Extensions for filtering trait queries. 
    /// </summary>
    public record TraitQuery
    {
        /// <summary>
        /// Filters by trait DataType.
        /// </summary>
        public DataType? DataType { get; init; }
        /// <summary>
        /// Filters by value type for the trait.
        /// </summary>
        public int? ValueType { get; init; }
        /// <summary>
        /// Filters in only trait possessors with meta-data containing this string anywhere in the serialized meta-data.
        /// </summary>
        public string? MetaDataContains { get; init; }
        /// <summary>
        /// Filters by the Related Trait Id's related table.
        /// </summary>
        public string? RelatedRecordTypeId { get; init; }
        /// <summary>
        /// Limits the number of possessing records returned.
        /// </summary>
        public int? Limit { get; init; }

        /// <summary>
        /// Keeps only the traits used by this record type.
        /// </summary>
        public string? RecordTypeId { get; init; }

        /// <summary>
        /// Keeps only the traits this predicate accepts.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public Func<Trait, bool>? TraitFilter { get; init; }
    }
}
