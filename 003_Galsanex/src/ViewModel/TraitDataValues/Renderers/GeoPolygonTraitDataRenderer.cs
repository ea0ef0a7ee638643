/*
 * Holds the polygon stored at Index in geospatial trait data and caches it against the trait
 * data's UpdatedAt, so the polygon is parsed only when that timestamp changes. Display and map
 * geometry both read that cached polygon.
 */
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using GARRINIX.Geometry;
using DorneBex.Gis.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class GeoPolygonTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger logger, int index = 0) : 
    GeoSpatialTraitDataRenderer(recordData, storage, logger, index)
{
    private (Polygon3D? Polygon, GnssPosition[]? Positions, DateTimeOffset UpdatedAt) _cachedPolygon = (null, null, default);

    /// <summary>
    /// When the stored timestamp matches, the cache is returned even if it holds null. A null
    /// result is therefore not parsed again until UpdatedAt changes.
    /// </summary>
    public Polygon3D? Polygon => _cachedPolygon.UpdatedAt == TraitData.UpdatedAt
        ? _cachedPolygon.Polygon
        : Deserialize().Polygon;

    /// <summary>
    /// Replaces the whole cache entry and returns it. The positions slot is set to null here.
    /// </summary>
    private (Polygon3D? Polygon, GnssPosition[]? Positions, DateTimeOffset UpdatedAt) Deserialize()
    {
        var polygon = TraitData.DeserializePolygon(Index);
        _cachedPolygon = (polygon, null, TraitData.UpdatedAt);
        return _cachedPolygon;
    }

    public override string DisplayValue
    {
        get
        {
            var display = GeometryMeasurements.GetDisplayValue(Polygon, GeometryDisplayOptions.IncludeAxis1 | GeometryDisplayOptions.IncludeAxis2 | GeometryDisplayOptions.IncludeElevation);
            // Falls back in order: the formatted measurement, the polygon's own display text, then
            // the base renderer's text when there is no polygon.
            return !string.IsNullOrWhiteSpace(display) ? display : Polygon?.GetPolygonDisplayValue(AppSettings, GeometryMeasurements) ?? base.DisplayValue;
        }
    }

    public override IGeometry? Geometry => Polygon;
}
