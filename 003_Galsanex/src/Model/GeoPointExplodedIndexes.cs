/*
 * Names 30 positions, Latitude at 0 through AverageTimeSeconds at 29, numbered by declaration
 * order. Because no value is written out explicitly, inserting or reordering a member shifts the
 * number of every later member.
 */
namespace Galsanex.Model;
public enum GeoPointExplodedIndexes
{
    Latitude,
    Longitude,
    Altitude,
    Ehe,
    Speed,
    Heading,
    MagneticHeading,
    VerticalAccuracy,
    Timestamp,
    FixType,
    FixQuality,
    CorrectionAge,
    NumberOfSatellites,
    PDop,
    HDop,
    VDop,
    AveragedPositions,
    GeoidHeight,
    AntennaHeight,
    ProviderName,
    ProviderType,
    EllipsoidalHeight,
    GeoidModelName,
    DifferentialStationId,
    CorrectionSource,
    Srid,
    RawX,
    RawY,
    RawZ,
    AverageTimeSeconds,
}
