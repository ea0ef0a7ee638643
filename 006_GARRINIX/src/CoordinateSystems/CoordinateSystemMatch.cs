namespace GARRINIX.CoordinateSystems;

/// <summary>
/// A coordinate system found by a search: its SRID and name.
/// </summary>
public sealed class CoordinateSystemMatch
{
    public CoordinateSystemMatch(long srid, string name)
    {
        Srid = srid;
        Name = name;
    }

    public long Srid { get; }

    public string Name { get; }
}
