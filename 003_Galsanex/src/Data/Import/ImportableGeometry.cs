/*
 * Immutable pairing of a geometry kind, its GeoJSON text and optional bounds.
 */
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel.Map;

namespace Galsanex.Data.Import
{
    public record ImportableGeometry(GeoSpatialValueTypes GeometryType, string GeoJson, GeographicBoundingBox? Bounds);
}
