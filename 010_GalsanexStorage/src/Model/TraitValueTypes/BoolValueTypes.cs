namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value types for boolean traits
    /// </summary>
    public enum BoolValueTypes
    {
        /// <summary>
        /// Yes/No boolean traits
        /// </summary>
        Default = 0,

        /// <summary>
        /// Several yes/no values.
        /// </summary>
        List = 1
    }
}
