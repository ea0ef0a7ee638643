namespace Galsanex.Storage.Model.TraitValueTypes
{
    /// <summary>
    /// Value Types for GeoSpatial Traits
    /// </summary>
    public enum GeoSpatialValueTypes
    {
        /// <summary>
        /// Indicates a generic GeoSpatial value which supports any geometry
        /// </summary>
        Default = 0,

        /// <summary>
        /// Indicates a Point value
        /// </summary>
        Point = 1,

        /// <summary>
        /// Indicates a LineString value
        /// </summary>
        Line = 2,

        /// <summary>
        /// Indicates a Polygon value
        /// </summary>
        Polygon = 3,

        /// <summary>
        /// Indicates a MultiGeometry value
        /// </summary>
        MultiGeometry = 4,

        /// <summary>
        /// Points drawn as a heat map.
        /// </summary>
        Heatmap = 5,

        /// <summary>
        /// Indicates a Polygon value measured as an area
        /// </summary>
        PolyArea = 6,

        /// <summary>
        /// Indicates a LineString value drawn as a path
        /// </summary>
        Path = 7,

        /// <summary>
        /// Indicates a Point value holding only a captured location
        /// </summary>
        LocationOnly = 8
    }
}
