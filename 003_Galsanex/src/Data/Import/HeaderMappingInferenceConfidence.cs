namespace Galsanex.Data.Import
{
    /// <summary>
    /// The confidence that the auto-selected field is the correct mapping
    /// for the destination trait.
    /// </summary>
    public enum HeaderMappingInferenceConfidence
    {
        /// <summary>
        /// A mapping is not known for the trait.
        /// </summary>
        None,

        /// <summary>
        /// The source field is the same type as the destination trait, but the names are unrelated.
        /// </summary>
        MatchesType,


        /// <summary>
        /// The source field name contains an alias for the destination trait name.
        /// </summary>
        ContainsAlias,

        /// <summary>
        /// The source field name contains the destination trait name.
        /// </summary>
        ContainsName,

        /// <summary>
        /// Members are ordered from weakest to strongest confidence; comparisons may depend on this
        /// order.
        /// </summary>
        DateTime,

        PointGeometry,

        /// <summary>
        /// The source and destination trait have the same type and the source name is the same as a known alias for the destination trait.
        /// </summary>
        MatchesAlias,

        /// <summary>
        /// The source and destination name are equivalent after standardization.
        /// </summary>
        MatchesName,

        /// <summary>
        /// The source represents the 'origin' geometry for point, line or polygon data containers.
        /// </summary>
        IsOrigin,
    }
}
