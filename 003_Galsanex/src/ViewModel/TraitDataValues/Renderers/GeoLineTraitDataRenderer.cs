/*
 * Renders a geospatial line trait by deserializing the line at Index from the trait data. It
 * caches the line, its points as GnssPosition values and the trait's UpdatedAt time together in
 * one tuple. Line and Points reuse that cache only while UpdatedAt still matches; otherwise they
 * deserialize again, which refreshes all three fields at once. DisplayValue falls back to the base
 * text when the measured display is blank.
 */
#region Usings

using System;
using System.Linq;
using DorneBex.DataSync.IO; using Galsanex.ViewModel.Map; using Galsanex.Services;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Model;

#endregion

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

/// <summary>
/// Priority 2 against 1 for the exploded renderer, with both bound to the line data (GeoSpatialTraitData).
/// </summary>
[TraitDataValueRenderer(AssociatedTypes = [typeof(GeoSpatialTraitData)], SelectionPriority = 2)]
public class GeoLineTraitDataRenderer : GeoSpatialTraitDataRenderer
{
    public GeoLineTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, IProjectStorage storage, ILogger logger, int index = 0)
        : base(recordData, storage, logger, index)
    {
    }

    public Line3D? Line
    {
        get
        {
            if (_cachedLine.cachedTime == TraitData.UpdatedAt)
            {
                return _cachedLine.Item1;
            }
            return Deserialize().Item1;
        }
    }

    private (Line3D?, GnssPosition[], DateTimeOffset) Deserialize()
    {
        var line = TraitData.DeserializeLine(Index);
        // Points that already are GnssPosition are kept as they are, and others are built by
        // passing Y before X, then Z. A null line gives an empty array.
        var points = line?.Points.Select(p => p is GnssPosition gnssPoint ? gnssPoint : new GnssPosition(p.Y, p.X, p.Z)).ToArray() ?? [];
        _cachedLine = (line, points, TraitData.UpdatedAt);
        return _cachedLine;
    }

    private (Line3D? line, GnssPosition[], DateTimeOffset cachedTime) _cachedLine;

    public GnssPosition[] Points
    {
        get
        {
            if (_cachedLine.cachedTime != TraitData.UpdatedAt)
            {
                return Deserialize().Item2;
            }
            return _cachedLine.Item2;
        }
    }

    public override string DisplayValue
    {
        get
        {
            var displayValue = GeometryMeasurements.GetDisplayValue(Line, GeometryDisplayOptions.Default);
            return string.IsNullOrWhiteSpace(displayValue) ? base.DisplayValue : displayValue;
        }
    }
    
    public override IGeometry? Geometry => Line;
}
