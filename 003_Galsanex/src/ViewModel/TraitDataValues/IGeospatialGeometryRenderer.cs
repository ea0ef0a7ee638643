/*
 * Renders a geospatial trait as an optional geometry and its screen geometry, with a HasGeometry
 * flag and a string key from GetKey.
 */
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Geometry; using Galsanex.Data;
using Galsanex.ViewModel.Map; using Galsanex;

namespace Galsanex.ViewModel.TraitDataValues;

public interface IGeospatialGeometryRenderer : ITraitDataRenderer<GeoSpatialTraitData>
{
    IGeometry? Geometry { get; }
    ScreenGeometryViewModel? ScreenGeometry { get; }
    bool HasGeometry { get; }

    string GetKey();
}
