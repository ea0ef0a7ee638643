namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Source CRS bounds in cartographic units.
/// </summary>
/// <param name="West">West boundary</param>
/// <param name="South">South boundary</param>
/// <param name="East">East boundary</param>
/// <param name="North">North boundary</param>
public readonly record struct SourceCrsBounds(double West, double South, double East, double North)
{
    /// <summary>
    /// Gets the bounds as corner points for transformation.
    /// </summary>
    /// <returns>Array of (x, y) corner points</returns>
    public (double X, double Y)[] GetCorners() =>
    [
        (West, South), (West, North), (East, North), (East, South)
    ];
}
