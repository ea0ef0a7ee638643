namespace Galsanex.Storage.Model.Query
{
    /// <summary>
    /// Values for comparisons
    /// </summary>
    public enum Comparison
    {
        /// <summary>
        /// Indicates that a value is equal to a value. The two values of the trait must be exactly equal.
        /// </summary>
        Equal = 0,

        /// <summary>
        /// Indicates that a value is greater than a value
        /// </summary>
        GreaterThan = 1,

        /// <summary>
        /// Indicates that a value is less than a value
        /// </summary>
        LessThan = 2,

        /// <summary>
        /// Indicates that a value is greater than or equal to a value
        /// </summary>
        GreaterThanOrEqual = 3,

        /// <summary>
        /// Indicates that a value is less than or equal to a value
        /// </summary>
        LessThanOrEqual = 4,

        /// <summary>
        /// Indicates a value contains a string value
        /// </summary>
        Contains = 5,

        /// <summary>
        /// Indicates a value does not contain a string value
        /// </summary>
        DoesNotContain = 6,

        /// <summary>
        /// Indicates that a value is not null or empty
        /// </summary>
        IsNotNullOrEmpty = 7,

        /// <summary>
        /// Indicates that a value is null or empty
        /// </summary>
        IsNullOrEmpty = 8,

        /// <summary>
        /// Indicates that a value is not equal to a value.  The two values of the trait must be different
        /// </summary>
        NotEqual = 9,

        /// <summary>
        /// Indicates that a value is between two dates or numbers.  Requires a tuple of two values to be present for the value of this filter
        /// </summary>
        Between = 10
    }
}
