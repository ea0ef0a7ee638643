namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Prepares GeoTIFFs for Software Mode display, producing the results in memory.
/// </summary>
public interface ISoftwareGeoTiffReprojectionService
{
    /// <summary>
    /// Reprojects a GeoTIFF to WGS84 (EPSG:4326) for Software Mode display only.
    /// Returns a stream containing the reprojected GeoTIFF.
    /// Never writes to disk — no intermediate files are created.
    /// </summary>
    Task<Stream> ReprojectToWgs84Async(
        Stream inputStream,
        GeoImageMetaData metadata,
        IProgress<ReprojectionProgress> progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns true if the GeoTIFF needs reprojection to WGS84 for Software Mode.
    /// If this returns false the file can be used as-is without reprojection.
    /// </summary>
    Task<bool> ShouldReprojectAsync(
        GeoImageMetaData metadata,
        double thresholdMeters = 1.0);

    /// <summary>
    /// Reads the source bitmap and re-encodes it as 8-bit PNG/TIFF. Used when the source is 16-bit
    /// so SkiaSharp builds on systems that do not support 16-bit surfaces.
    /// </summary>
    Task<Stream> ConvertTo8BitAsync(
        Stream inputStream,
        GeoImageMetaData metadata,
        IProgress<ReprojectionProgress> progress,
        CancellationToken cancellationToken = default);
}
