namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Represents an exception that is thrown when a TIFF file format is not supported for GeoTIFF reprojection.
/// </summary>
public class UnsupportedTiffFormatException : GeoTiffReprojectionException
{
    /// <summary>
    /// Format of the TIFF file.
    /// </summary>
    public string Format { get; }

    /// <summary>
    /// Gets the number of bits per sample (channel) in the TIFF.
    /// </summary>
    public int? BitsPerSample { get; }

    /// <summary>
    /// Gets the number of samples (channels) per pixel in the TIFF.
    /// </summary>
    public int? SamplesPerPixel { get; }

    /// <inheritdoc cref="Exception(string?)" />
    /// <param name="format">Format of the TIFF file.</param>
    /// <param name="bitsPerSample">Number of bits per pixel (color sample) of the TIFF.</param>
    /// <param name="samplesPerPixel">Number of samples (channels) per pixel in the TIFF.</param>
    public UnsupportedTiffFormatException(string format, int? bitsPerSample = null, int? samplesPerPixel = null)
        : base($"Unsupported TIFF format: {format}" +
               (bitsPerSample.HasValue ? $" (BitsPerSample={bitsPerSample})" : "") +
               (samplesPerPixel.HasValue ? $" (SamplesPerPixel={samplesPerPixel})" : ""))
    {
        // Format is kept as given while the optional counts stay null when absent, matching the
        // message, which only lists counts that were supplied.
        Format = format;
        BitsPerSample = bitsPerSample;
        SamplesPerPixel = samplesPerPixel;
    }
}
