namespace GARRINIX.CoordinateSystems;

/// <summary>
/// The area a coordinate system is meant for, as a WGS 84 box in degrees. West is greater than
/// East when the area crosses the antimeridian.
/// </summary>
public sealed class CrsAreaOfUse
{
    public CrsAreaOfUse(double south, double north, double west, double east, string name)
    {
        South = south;
        North = north;
        West = west;
        East = east;
        Name = name;
    }

    public double South { get; }

    public double North { get; }

    public double West { get; }

    public double East { get; }

    public string Name { get; }

    /// <summary>
    /// The whole world: every latitude and every longitude.
    /// </summary>
    public bool IsGlobal => South <= -90 && North >= 90 && West <= -180 && East >= 180;

    /// <summary>
    /// Whether the point (longitude x, latitude y) lies in the area, edges included.
    /// </summary>
    public bool Contains(double x, double y)
    {
        if (y < South || y > North)
        {
            return false;
        }

        return West <= East
            ? x >= West && x <= East
            : x >= West || x <= East;
    }
}
