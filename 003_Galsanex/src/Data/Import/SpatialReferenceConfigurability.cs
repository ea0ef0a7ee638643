namespace Galsanex.Data.Import
{
    /// <summary>
    /// The level of spatial reference system configurability for a given spatial data import source.
    /// </summary>
    public enum SpatialReferenceConfigurability
    {
        /// <summary>
        /// The data source allows no configuration and is fixed to a specific projection or other configuration.
        /// </summary>
        None,
        /// <summary>
        /// The data source allows fixed options for spatial reference systems.
        /// </summary>
        Fixed,
        /// <summary>
        /// The data source allows for a user provided (custom) spatial reference system.
        /// </summary>
        UserDefined,
    }
}
