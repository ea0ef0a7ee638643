using System;

namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// General Query for interacting with the Template Data View
    /// </summary>
    public record TemplateDataQuery
    {
        /// <summary>optional. If set filters only by matching Trait Ids</summary>
        public string? TraitId { get; init; }

        /// <summary>optional. If set filters only recordtypes with id past as value</summary>
        public string? RecordTypeId { get; init; }

        /// <summary>optional. If set filters only by this index number. Zero-Based</summary>
        public long? Index { get; init; }

        /// <summary>optional. If set filters only data of the provided data type</summary>
        public TemplateDataType? Type { get; init; }

        /// <summary>optional. If set filters only data whos metadata contains this string</summary>
        public string? MetaDataContains { get; init; }

        /// <summary>optional. If set filters only data whos Trait is a reserved name with the same described value</summary>
        public string? ReservedName { get; init; }

        /// <summary>optional. Limits the number of returned elements to at most this number</summary>
        public int? Limit { get; init; }

        /// <summary>optional. Changes the order that the results are returned in.</summary>
        public SortOption? OrderBy { get; init; }
    }


    /// <summary>
    /// Query for intreacting with Trait Data directly
    /// </summary>
    public record TraitDataQuery
    {
        /// <summary>optional. If set filters only by matching Trait Ids</summary>
        public string? TraitId { get; init; }

        /// <summary>optional. If set filters only by Record Ids</summary>
        public string? RecordId { get; init; }

        /// <summary>optional. If set filters only by a specific Trait Data Ids. Primary Key.</summary>
        public string? TraitDataId { get; set; }

        /// <summary>If specifed it limits the total number of returned elements to a maximum value</summary>
        public int? Limit { get; init; }

        /// <summary>If specified it limits the result to only rows that have a display value data type which contains the provided text</summary>
        public string? DisplayValueSearchText { get; init; }

        /// <summary>If specfified it limits the result to only rows wheere the IsFirst property is also as provided.</summary>
        public BooleanColumnQuery? IsFirst { get; init; }
    }
}
