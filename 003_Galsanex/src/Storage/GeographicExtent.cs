namespace Galsanex.Storage;

/// <summary>
/// A latitude/longitude rectangle in degrees (WGS84).
/// </summary>
public record GeographicExtent
{
    /// <summary>
    /// Arguments run from the lower-left corner to the upper-right one: south, west, north, east.
    /// </summary>
    public GeographicExtent(double south, double west, double north, double east)
    {
        South = south;
        West = west;
        North = north;
        East = east;
    }

    /// <summary>
    /// True when the corners lie within valid latitudes (-90..90) and longitudes (-180..180).
    /// </summary>
    public static bool AreValidCoordinates(double south, double west, double north, double east) =>
        south is >= -90 and <= 90 && north is >= -90 and <= 90 && west is >= -180 and <= 180 && east is >= -180 and <= 180;

    public double North { get; init; }

    public double South { get; init; }

    public double East { get; init; }

    public double West { get; init; }
}
