/*
 * Turns one attribute of a stored GNSS point into a column of its own, such as latitude, speed,
 * fix quality or a dilution value. The attribute is chosen by the exploded index given at
 * construction. GetRawValue reads the inherited Position for that attribute, converts metre-based
 * lengths to feet and speeds to km/h or mph from the app unit system, and takes latitude and
 * longitude from GetTransformedCoordinate when it can produce them. DisplayValue and TraitName are
 * both derived from that same index.
 */
using DorneBex.Core.Units;
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Storage.Model.TraitData;
using Galsanex.Storage.Model.TraitData; using Galsanex.Storage.Model;
using Galsanex.ViewModel;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using DorneBex.Gis.Units;
using Microsoft.Extensions.Logging;
using Galsanex.Data;
using Galsanex.Model;

namespace Galsanex.ViewModel.TraitDataValues.Renderers;

public partial class GeoPointExplodedTraitDataRenderer(RecordData<GeoSpatialTraitData> recordData, GeoPointExplodedIndexes explodedIndex, IProjectStorage storage, ILogger logger) :
    GeoPointTraitDataRenderer(recordData, storage, logger)
{
    /// <summary>
    /// Fixed for the renderer's lifetime, so each instance reports exactly one attribute. TraitName
    /// and GetRawValue both switch on it.
    /// </summary>
    private readonly GeoPointExplodedIndexes _explodedIndex = explodedIndex;

    /// <summary>
    /// Built from GetRawValue, so the column text and the raw value always come from the same case
    /// of the switch.
    /// </summary>
    public override string DisplayValue => GetExplodedTraitValue();

    public override string TraitName => RecordDataColumnHeader.GetGeoPointExplodedTraitName((int)_explodedIndex);

    /// <summary>
    /// The whole position, not the single attribute, so the map still shows the point whatever this
    /// column displays.
    /// </summary>
    public override IGeometry? Geometry => Position;

    public override object? GetRawValue()
    {
        // Latitude reads Item2 and longitude reads Item1 because the transformed tuple is (x, y);
        // with no transform it falls back to the position's own values. Length cases stay in
        // metres when the unit system is metric and otherwise go through UnitConverter, e.g. an
        // altitude of 10 m shows as about 32.8 ft. A NaN altitude gives null, a provider type of
        // null or 0 gives null, and an index with no case throws ArgumentOutOfRangeException.
        return _explodedIndex switch
        {
            GeoPointExplodedIndexes.Latitude => GetTransformedCoordinate()?.Item2 ?? Position?.Latitude,
            GeoPointExplodedIndexes.Longitude => GetTransformedCoordinate()?.Item1 ?? Position?.Longitude,
            GeoPointExplodedIndexes.Altitude => Position?.SeaLevelAltitude is double value && !double.IsNaN(value)
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.Speed => AppSettings.UnitSystem == UnitSystem.Metric
                ? UnitConverter.ConvertValue(Position?.Speed?.MetersPerSecond, Unit.MetersPerSecond, Unit.KilometersPerHour)
                : UnitConverter.ConvertValue(Position?.Speed?.MetersPerSecond, Unit.MetersPerSecond, Unit.MilesPerHour),
            GeoPointExplodedIndexes.Heading => Position?.TrueHeading,
            GeoPointExplodedIndexes.Ehe => Position?.Accuracy.EstimatedHorizontalError is double value
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.MagneticHeading => Position?.MagneticHeading,
            GeoPointExplodedIndexes.VerticalAccuracy => Position?.Accuracy.EstimatedVerticalError is double value
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.Timestamp => Position?.TimeStamp,
            GeoPointExplodedIndexes.FixType => Position?.FixType.ToString(),
            GeoPointExplodedIndexes.FixQuality => Position?.FixQuality.ToString(),
            GeoPointExplodedIndexes.CorrectionAge => Position?.CorrectionAge,
            GeoPointExplodedIndexes.NumberOfSatellites => Position?.SatellitesInFix,
            GeoPointExplodedIndexes.PDop => Position?.Accuracy.PositionalDilution,
            GeoPointExplodedIndexes.HDop => Position?.Accuracy.HorizontalDilution,
            GeoPointExplodedIndexes.VDop => Position?.Accuracy.VerticalDilution,
            GeoPointExplodedIndexes.AveragedPositions => Position?.AveragedPositions,
            GeoPointExplodedIndexes.GeoidHeight => Position?.GeoidHeight is double value
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.AntennaHeight => Position?.AntennaHeight is double value
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.ProviderName => Position?.PositionProviderName,
            GeoPointExplodedIndexes.ProviderType => Position?.PositionSourceType is null or 0 
                ? null 
                : Position?.PositionSourceType.ToString(),
            GeoPointExplodedIndexes.EllipsoidalHeight => AppSettings.UnitSystem == UnitSystem.Metric
                ? Position?.EllipsoidalHeight
                : UnitConverter.ConvertValue(Position?.EllipsoidalHeight, Unit.Meter, Unit.Feet),
            GeoPointExplodedIndexes.GeoidModelName => Position?.GeoidModelName,
            GeoPointExplodedIndexes.DifferentialStationId => Position?.DifferentialReferenceStationId,
            GeoPointExplodedIndexes.CorrectionSource => Position?.CorrectionSource,
            GeoPointExplodedIndexes.Srid => Position?.Srid,
            GeoPointExplodedIndexes.RawX => Position?.Original?.RawX,
            GeoPointExplodedIndexes.RawY => Position?.Original?.RawY,
            GeoPointExplodedIndexes.RawZ => Position?.Original?.RawZ is double value
                ? AppSettings.UnitSystem == UnitSystem.Metric
                    ? value
                    : UnitConverter.ConvertValue(value, Unit.Meter, Unit.Feet)
                : null,
            GeoPointExplodedIndexes.AverageTimeSeconds => Position?.AverageTimeSeconds,
            _ => throw new ArgumentOutOfRangeException(nameof(_explodedIndex), _explodedIndex, null)
        };
    }

    /// <summary>
    /// The raw value as text in the current culture; no value gives an empty text.
    /// </summary>
    private string GetExplodedTraitValue() => Convert.ToString(GetRawValue(), System.Globalization.CultureInfo.CurrentCulture) ?? string.Empty;

    /// <summary>
    /// Returns null when the position is not a Point2D or no GeometryMeasurements is available, and
    /// that null makes the latitude and longitude cases fall back to the raw position.
    /// </summary>
    private (double, double)? GetTransformedCoordinate()
    {
        if (Position is not Point2D position || GeometryMeasurements is not GeometryMeasurements data)
        {
            return null;
        }

        // In UTM display mode the target zone is picked from this point, with Y >= 0 counted as
        // the northern hemisphere, so a point on the equator uses the north zone. The target has
        // to be set before the transform below, which reads data.SpatialServices.
        if (AppSettings.CoordinateSystemSettings?.DisplayCoordinateSystem == CoordinateSystemType.Utm)
        {
            var zone = SpatialReferenceServices.GetUtmZone(position);
            data.SpatialServices.UpdateTargetSrid(ProjNet.CoordinateSystems.ProjectedCoordinateSystem.WGS84_UTM(zone.Item1, (position.Y >= 0)));
        }
        // Only x and y are kept; the other three transformed components are discarded.
        var (x, y, _, _, _) = Galsanex.Data.GeometryMeasurements.TransformCoordinateToAppUnits(position, data.SpatialServices, AppSettings);
        return (x, y);
    }
}
