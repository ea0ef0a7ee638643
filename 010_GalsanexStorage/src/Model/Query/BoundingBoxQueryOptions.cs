namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// Options for querying for the bounding box of traits
    /// </summary>
    public enum BoundingBoxQueryOptions
    {
        /// <summary>
        /// Indicates that the query should not include the bounding box
        /// </summary>
        None = 0,

        /// <summary>
        /// Indicates that the query should return only the bounding box of the trait
        /// </summary>
        BoundingBoxOnly = 1,

        /// <summary>
        /// Indicates that the query should return the bounding box and the data for the trait
        /// </summary>
        BoundingBoxAndRecords = 2
    }
}
