/*
 * Exposes one derived value of a stored polygon as a column: its perimeter, its area or its WKT
 * text. GetRawValue returns the number in the user's preferred distance or area unit, while the
 * column text comes from the formatted variants. Both methods read the inherited cached Polygon
 * and return null when it is missing. Only the text path checks that the trait really is a
 * geospatial polygon.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public class GeoPolygonExplodedTraitDataRenderer(
     RecordData<GeoSpatialTraitData> recordData, 
    GeoPolygonExplodedIndexes explodedIndex, 
    IProjectStorage storage, 
    ILogger logger) :
    GeoPolygonTraitDataRenderer(recordData, storage, logger)
{
    /// <summary>
    /// Chosen at construction. It selects the measurement and is also passed to the column-header
    /// helper, together with the unit settings, to build the trait name.
    /// </summary>
    private readonly GeoPolygonExplodedIndexes _explodedIndex = explodedIndex;

    public override string DisplayValue => GetExplodedTraitValue();

    public override string TraitName => 
        RecordDataColumnHeader.GetExplodedTraitName((int)_explodedIndex, Trait, AppSettings.UnitSystem, AppSettings.UnitPreference);

    public override object? GetRawValue()
    {
        // With no polygon, every index yields null, including indexes that would otherwise throw.
        if (Polygon is null)
        {
            return null;
        }

        return _explodedIndex switch
        {
            GeoPolygonExplodedIndexes.Perimeter => 
                GeometryMeasurements.GetLength(Polygon)?.GetDistanceValue(AppSettings.UnitPreference.UnitPreferenceDistance, AppSettings.UnitSystem),
            GeoPolygonExplodedIndexes.Area => 
                GeometryMeasurements.GetArea(Polygon)?.GetAreaValue(AppSettings.UnitPreference.UnitPreferenceArea, AppSettings.UnitSystem),
            GeoPolygonExplodedIndexes.WKT => 
                GetWkt(),
            _ => throw new ArgumentOutOfRangeException(nameof(_explodedIndex), _explodedIndex, null)
        };
    }

    private string? GetWkt()
    {
        // Each vertex becomes a 2D coordinate from X and Y only, so any elevation is left out of
        // the WKT. A result that is not a Geometry gives null.
        if (Galsanex.Data.GeometryMeasurements.ToGeometry(Polygon, p => new NetTopologySuite.Geometries.Coordinate(p.X, p.Y)) is NetTopologySuite.Geometries.Geometry geometry)
        {
            return geometry.AsText();
        }
        return null!;
    }

    /// <summary>
    /// Text counterpart of GetRawValue that uses the formatted distance and area helpers. Unlike
    /// GetRawValue, it rejects traits that are not geospatial polygons.
    /// </summary>
    private string GetExplodedTraitValue()
    {
        // Only geospatial polygon traits are supported; anything else throws instead of returning
        // text.
        if (Trait?.DataType != DataType.GeoSpatial || Trait.ValueType != (int)Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Polygon)
        {
            throw new NotSupportedException($"Cannot get trait value for {TraitData.DisplayText ?? TraitData.Id} with exploded index {_explodedIndex}");
        }

        // Returns null despite the string return type, so DisplayValue can be null when the
        // polygon is missing.
        if (Polygon is null)
        {
            return null!;
        }

        // Perimeter and area give null when the measurement helper returns nothing, and an unknown
        // index throws NotSupportedException, not ArgumentOutOfRangeException as GetRawValue does.
        return _explodedIndex switch
        {
            GeoPolygonExplodedIndexes.Perimeter => 
                (GeometryMeasurements.GetLength(Polygon) is {} distance 
                    ? distance.GetFormattedDistanceValue(AppSettings.UnitPreference.UnitPreferenceDistance, AppSettings.UnitSystem) 
                    : null)!,
            GeoPolygonExplodedIndexes.Area => 
                (GeometryMeasurements.GetArea(Polygon) is {} area
                    ? area.GetFormattedAreaValue(AppSettings.UnitPreference.UnitPreferenceArea, AppSettings.UnitSystem)
                    : null!),
            GeoPolygonExplodedIndexes.WKT => 
                 GetWkt(),
            _ => throw new NotSupportedException($"Cannot get trait value for {TraitData.DisplayText ?? TraitData.Id} with exploded index {_explodedIndex}"),
        };
    }
}
