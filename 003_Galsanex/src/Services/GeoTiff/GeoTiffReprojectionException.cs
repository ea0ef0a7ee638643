namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Represents an error (exception) that occurenced because of a problem with GeoTIFF reprojecton.
/// </summary>
public class GeoTiffReprojectionException : Exception
{
    /// <inheritdoc cref="Exception(string?)" />
    public GeoTiffReprojectionException(string message) : base(message)
    {
    }

    /// <inheritdoc cref="Exception(string?, Exception?)" />
    public GeoTiffReprojectionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
