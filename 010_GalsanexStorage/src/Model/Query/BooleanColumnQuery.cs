namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// Options for querying for boolean columns
    /// </summary>
    public enum BooleanColumnQuery
    {
        /// <summary>
        /// Indicates that the column must have a 0 or false value in it
        /// </summary>
        False = 0,

        /// <summary>
        /// Indicates that the column must have a 1 or true value in it
        /// </summary>
        True = 1,

        /// <summary>
        /// Indicates that the column must have a 1, true, or null value in it
        /// </summary>
        TrueOrNull = 2,

        /// <summary>
        /// Indicates that the column must have a 0, false, or null value in it
        /// </summary>
        FalseOrNull = 3
    }
}
