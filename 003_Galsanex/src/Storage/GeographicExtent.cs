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

    public double North { get; init; }

    public double South { get; init; }

    public double East { get; init; }

    public double West { get; init; }
}
