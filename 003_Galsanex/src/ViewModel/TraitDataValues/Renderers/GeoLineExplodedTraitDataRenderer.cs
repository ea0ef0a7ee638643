/*
 * Shows one part of a geospatial line trait as its own value: either the line's length or its WKT
 * text, chosen by the GeoLineExplodedIndexes value given at construction. It uses the line that
 * the base renderer deserializes and caches, and it uses the app's unit settings for distance.
 * GetRawValue returns the unformatted number, while DisplayValue returns formatted text. Both
 * return null when there is no line.
 */
using System;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Geometry;
using Microsoft.Extensions.Logging;
using NetTopologySuite.Geometries;
using Galsanex.Data;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

[TraitDataValueRenderer(AssociatedTypes = [typeof(GeoSpatialTraitData)], SelectionPriority = 1)]
public class GeoLineExplodedTraitDataRenderer : GeoLineTraitDataRenderer
{
    /// <summary>
    /// Stays fixed for the renderer's lifetime and selects which part both GetRawValue and
    /// DisplayValue produce, as well as the column name built in TraitName.
    /// </summary>
    private readonly GeoLineExplodedIndexes _explodedIndex;

    public GeoLineExplodedTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, GeoLineExplodedIndexes explodedIndex, IProjectStorage storage, ILogger logger)
        : base(recordData, storage, logger)
    {
        _explodedIndex = explodedIndex;
    }

    public override string? DisplayValue => GetExplodedTraitValue();

    public override string TraitName => RecordDataColumnHeader.GetExplodedTraitName((int)_explodedIndex, Trait, AppSettings.UnitSystem, AppSettings.UnitPreference);

    public override object? GetRawValue()
    {
        if (Line is null)
        {
            return null;
        }
        switch (_explodedIndex)
        {
            case GeoLineExplodedIndexes.Distance:
                var distanceUnit = AppSettings.UnitPreference.UnitPreferenceDistance;
                var distance = GeometryMeasurements.GetLength(Line);
                // The length is converted to the preferred distance unit in the current unit
                // system as a raw number, and a null length gives null.
                return distance?.GetDistanceValue(distanceUnit, AppSettings.UnitSystem);
            case GeoLineExplodedIndexes.WKT:
                return GetWkt();
            default:
                throw new ArgumentOutOfRangeException(nameof(_explodedIndex), _explodedIndex, null);
        }
    }

    private string? GetWkt()
    {
        // Each point becomes a 2D Coordinate from X and Y only, so any Z value is left out of the
        // WKT text.
        return Line is null ? null : Galsanex.Data.GeometryMeasurements.ToGeometry(Line, p => new Coordinate(p.X, p.Y))?.AsText();
    }

    private string? GetExplodedTraitValue()
    {
        // Only geospatial line traits can be split into parts; anything else throws before the
        // line is read.
        bool isTypedArray = Trait is { DataType: DataType.GeoSpatial, ValueType: (int)Galsanex.Storage.Model.TraitValueTypes.GeoSpatialValueTypes.Line };
        if (!isTypedArray)
        {
            throw new NotSupportedException("Cannot get trait value for " + (TraitData.DisplayText ?? TraitData.Id) + " with exploded index " + _explodedIndex);
        }
        if (Line is null)
        {
            return null;
        }
        switch (_explodedIndex)
        {
            case GeoLineExplodedIndexes.Distance:
                var distanceUnit = AppSettings.UnitPreference.UnitPreferenceDistance;
                var distance = GeometryMeasurements.GetLength(Line);
                // This is the same measurement as in GetRawValue but as formatted display text, so
                // the two switches must stay in step when a part is added.
                return distance?.GetFormattedDistanceValue(distanceUnit, AppSettings.UnitSystem);
            case GeoLineExplodedIndexes.WKT:
                return GetWkt();
            default:
                throw new ArgumentOutOfRangeException(nameof(_explodedIndex), _explodedIndex, null);
        }
    }
}
