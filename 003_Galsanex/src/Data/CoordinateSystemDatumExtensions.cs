using ProjNet.CoordinateSystems;

namespace Galsanex.Data;

public static class CoordinateSystemDatumExtensions
{
    /// <summary>
    /// The datum of a geographic system, or of the geographic system under a projected one; null for
    /// any other system and for null.
    /// </summary>
    public static HorizontalDatum? GetHorizontalDatum(this CoordinateSystem? coordinateSystem) => coordinateSystem switch
    {
        GeographicCoordinateSystem geographic => geographic.HorizontalDatum,
        ProjectedCoordinateSystem projected => projected.HorizontalDatum ?? projected.GeographicCoordinateSystem?.HorizontalDatum,
        _ => null,
    };

    /// <summary>
    /// The geographic system itself, or the geographic system under a projected one; null for any
    /// other system and for null.
    /// </summary>
    public static GeographicCoordinateSystem? GetGeographicCrs(this CoordinateSystem? coordinateSystem) => coordinateSystem switch
    {
        GeographicCoordinateSystem geographic => geographic,
        ProjectedCoordinateSystem projected => projected.GeographicCoordinateSystem,
        _ => null,
    };

    /// <summary>
    /// True when the system's datum carries no shift from WGS84 (no or all-zero WGS84 parameters),
    /// as global frames such as WGS84 and ITRF do; false for null and for systems without a datum.
    /// </summary>
    public static bool IsLikelyGlobalReferenceFrame(this CoordinateSystem? coordinateSystem)
        => coordinateSystem.GetHorizontalDatum() is { } datum
           && (datum.Wgs84Parameters == null || datum.Wgs84Parameters.HasZeroValuesOnly);

    /// <summary>
    /// True when both systems have a horizontal datum and the datums have equal parameters.
    /// </summary>
    public static bool IsHorizontalDatumMatch(this CoordinateSystem? coordinateSystem, CoordinateSystem? other)
    {
        var datum = coordinateSystem.GetHorizontalDatum();
        var otherDatum = other.GetHorizontalDatum();
        return datum != null && otherDatum != null && datum.EqualParams(otherDatum);
    }

    /// <summary>
    /// True when the datum carries WGS84 shift parameters that are not all zero.
    /// </summary>
    public static bool HasWgs84DatumShiftParameters(this CoordinateSystem? coordinateSystem)
        => coordinateSystem.GetHorizontalDatum()?.Wgs84Parameters is { HasZeroValuesOnly: false };
}
