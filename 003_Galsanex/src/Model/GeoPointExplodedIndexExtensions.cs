/*
 * Maps each exploded index of a geo point to the data type of its value. Timestamp is the only
 * DateTime. FixType, FixQuality, ProviderName, ProviderType, GeoidModelName and CorrectionSource
 * are String. Every other listed index is Number, including the raw X, Y and Z values, the DOP
 * values, the heights and the accuracy fields. A value with no case here throws
 * ArgumentOutOfRangeException, so each new GeoPointExplodedIndexes member needs its own entry.
 */
using DorneBex.DataSync.Model; using Galsanex.Storage.Model; using Galsanex.Model; using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Model;

public static class GeoPointExplodedIndexExtensions
{
    /// <summary>
    /// DifferentialStationId and Srid map to Number, even though they sit beside string-valued
    /// provider and correction fields. Moving one of these indexes between Number and String
    /// changes the data type that every caller gets for it.
    /// </summary>
    public static DataType GetDataType(this GeoPointExplodedIndexes type) => type switch
    {
        GeoPointExplodedIndexes.Latitude => DataType.Number,
        GeoPointExplodedIndexes.Longitude => DataType.Number,
        GeoPointExplodedIndexes.Altitude => DataType.Number,
        GeoPointExplodedIndexes.Ehe => DataType.Number,
        GeoPointExplodedIndexes.Speed => DataType.Number,
        GeoPointExplodedIndexes.Heading => DataType.Number,
        GeoPointExplodedIndexes.MagneticHeading => DataType.Number,

        GeoPointExplodedIndexes.VerticalAccuracy => DataType.Number,
        GeoPointExplodedIndexes.CorrectionAge => DataType.Number,
        GeoPointExplodedIndexes.Timestamp => DataType.DateTime,
        GeoPointExplodedIndexes.FixType => DataType.String,

        GeoPointExplodedIndexes.FixQuality => DataType.String,
        GeoPointExplodedIndexes.NumberOfSatellites => DataType.Number,
        GeoPointExplodedIndexes.PDop => DataType.Number,
        GeoPointExplodedIndexes.HDop => DataType.Number,
        GeoPointExplodedIndexes.VDop => DataType.Number,

        GeoPointExplodedIndexes.AveragedPositions => DataType.Number,
        GeoPointExplodedIndexes.GeoidHeight => DataType.Number,
        GeoPointExplodedIndexes.AntennaHeight => DataType.Number,
        GeoPointExplodedIndexes.ProviderName => DataType.String,
        GeoPointExplodedIndexes.ProviderType => DataType.String,

        GeoPointExplodedIndexes.EllipsoidalHeight => DataType.Number,
        GeoPointExplodedIndexes.GeoidModelName => DataType.String,
        GeoPointExplodedIndexes.DifferentialStationId => DataType.Number,
        GeoPointExplodedIndexes.CorrectionSource => DataType.String,
        GeoPointExplodedIndexes.Srid => DataType.Number,

        GeoPointExplodedIndexes.RawX => DataType.Number,
        GeoPointExplodedIndexes.RawY => DataType.Number,
        GeoPointExplodedIndexes.RawZ => DataType.Number,

        GeoPointExplodedIndexes.AverageTimeSeconds => DataType.Number,
        _ => throw new ArgumentOutOfRangeException()
    };//GetDataType()
}//GeoPointExplodedIndexExtensions()
