namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Represents an exception that is thrown when a GeoTIFF file is invalid or lacks required geographic metadata.
/// </summary>
public class InvalidGeoTiffException : GeoTiffReprojectionException
{
    /// <inheritdoc cref="GeoTiffReprojectionException.GeoTiffReprojectionException(string?)" />
    public InvalidGeoTiffException(string message) : base(message)
    {
    }

    /// <inheritdoc cref="GeoTiffReprojectionException.GeoTiffReprojectionException(string?, Exception?)" />
    public InvalidGeoTiffException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
