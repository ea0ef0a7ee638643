using Galsanex.Storage.Model.TraitValueTypes;

namespace Galsanex.Model
{
    /// <summary>
    /// The trait value types that a declared SQLite column type implies (see
    /// <see cref="SqlHelpers.ToDataType"/>); the values are those of the per-data-type value type enums.
    /// </summary>
    internal enum ValueType
    {
        DateTime = DateTimeValueTypes.DateAndTime,
        GeoSpatial_Point = GeoSpatialValueTypes.Point,
        GeoSpatial_Line = GeoSpatialValueTypes.Line,
        GeoSpatial_Polygon = GeoSpatialValueTypes.Polygon,
        GeoSpatial_MultiPolygon = GeoSpatialValueTypes.MultiGeometry,
    }
}
