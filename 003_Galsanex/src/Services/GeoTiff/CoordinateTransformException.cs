namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Represents an exception that is thrown when a coordinate transformation fails during GeoTIFF reprojection.
/// </summary>
public class CoordinateTransformException : GeoTiffReprojectionException
{
    /// <summary>
    /// EPSG code of the source coordinate reference system.
    /// </summary>
    public int SourceEpsgCode { get; }

    /// <inheritdoc cref="GeoTiffReprojectionException.GeoTiffReprojectionException(string?, Exception?)" />
    /// <param name="sourceEpsgCode">EPSG code of the source coordinate reference system.</param>
    public CoordinateTransformException(int sourceEpsgCode, Exception innerException)
    : base($"Failed to create coordinate transformation for EPSG:{sourceEpsgCode}", innerException)
    {
        // Kept separately so handlers can read the failing code without parsing the message, for
        // example 32612 from "EPSG:32612".
        SourceEpsgCode = sourceEpsgCode;
    }
}
