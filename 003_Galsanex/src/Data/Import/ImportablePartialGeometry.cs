using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel.Map;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// A geometry that was read from a larger raw value (the original text of a point, or the full
    /// position list of a track). The raw value is kept alongside the GeoJSON.
    /// </summary>
    public record ImportablePartialGeometry(GeoSpatialValueTypes GeometryType, string GeoJson, GeographicBoundingBox? Bounds, string RawValue)
        : ImportableGeometry(GeometryType, GeoJson, Bounds);
}
