using System;

namespace Galsanex.Storage.Model.TraitData
{
    /// <summary>
    /// Interface for metadata for a data element (Trait)
    /// </summary>
    public interface ITraitData : IGalsanexData
    {
        /// <summary>
        /// Gets the unique ID of the trait
        /// </summary>
        string TraitId { get; }

        /// <summary>
        /// Gets the last modified time of this trait data
        /// </summary>
        DateTimeOffset UpdatedAt { get; }

        /// <summary>
        /// Gets the data type for this trait
        /// </summary>
        DataType DataType { get; }

        /// <summary>
        /// Gets the display text for this trait
        /// </summary>
        string DisplayText { get; }

        /// <summary>
        /// Gets the values for this trait.  How the values are returned are dependant on <see cref="DataType"/>.
        /// 
        /// See the docs to for information on what values are returned.
        /// </summary>
        /// <returns></returns>
        object[] GetValues();

        /// <summary>
        /// Gets a boolean value indicating if this trait has been deleted.
        /// 
        /// Deleted traits will no longer be returned in standard queries.
        /// </summary>
        bool Deleted { get; }
    }
}
