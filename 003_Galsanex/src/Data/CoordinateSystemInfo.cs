namespace Galsanex.Data
{
    /// <summary>
    /// Represents a coordinate system
    /// </summary>
    /// <param name="Srid">SRID; a unique ID for a coordinate system</param>
    /// <param name="Name">Name of the coordinate system</param>
    /// <param name="Authority">The authority (e.g., EPSG)</param>
    /// <param name="Description">The description of the coordinate system</param>
    /// <param name="Wkt">The WKT definition of the coordinate system</param>
    public record CoordinateSystemInfo(int Srid,
        string? Name,
        string? Authority,
        string? Description,
        string Wkt);
}
