using DorneBex.DataSync.Model.TraitData;
using DorneBex.Gis.Geometry;
using Galsanex.ViewModel.Map;

namespace Galsanex.ViewModel.TraitDataValues;

/// <summary>
/// Geometry and ScreenGeometry are both nullable; HasGeometry reports whether a geometry exists.
/// </summary>
public interface IGeospatialGeometryRenderer : ITraitDataRenderer<GeoSpatialTraitData>
{
    IGeometry? Geometry { get; }
    ScreenGeometryViewModel? ScreenGeometry { get; }
    bool HasGeometry { get; }

    string GetKey();
}
