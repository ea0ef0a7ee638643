/*
 * Holds a raster image as one interleaved, row-major byte array with one byte per sample and one
 * to four samples per pixel. The constructor fixes the dimensions and allocates the array. Pixel
 * and row accessors index it as (y * Width + x) * BytesPerPixel. InterpolateBilinear reads four
 * neighbours through GetPixelClamped to sample at fractional coordinates. Dispose drops the
 * reference to the array and marks the instance disposed.
 */
using System;

namespace Galsanex.Services.GeoTiff;

public sealed class PixelBuffer : IDisposable
{
    /// <summary>
    /// Pulls clamped coordinates just below the last pixel index, so that the floor of a coordinate
    /// on the right or bottom edge lands on the second-to-last pixel and its +1 neighbour still
    /// exists.
    /// </summary>
    private const double InterpolationBoundaryEpsilon = 0.0001;

    private byte[] _data;
    private bool _disposed;

    public int Width { get; }
    public int Height { get; }
    public int SamplesPerPixel { get; }
    public int BitsPerSample { get; }
    public int BytesPerPixel => SamplesPerPixel * (BitsPerSample / 8);
    /// <summary>
    /// Size of the backing array; for example, 100 x 50 pixels with 3 samples gives 15,000 bytes.
    /// </summary>
    public int TotalBytes => Width * Height * BytesPerPixel;

    public PixelBuffer(int width, int height, int samplesPerPixel, int bitsPerSample = 8)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        if (samplesPerPixel < 1 || samplesPerPixel > 4)
            throw new ArgumentOutOfRangeException(nameof(samplesPerPixel), "Must be 1-4");
        // Any other depth is rejected, which keeps one byte per sample true for every indexing and
        // interpolation step below.
        if (bitsPerSample != 8)
            throw new ArgumentOutOfRangeException(nameof(bitsPerSample), "Only 8-bit samples are currently supported");

        Width = width;
        Height = height;
        SamplesPerPixel = samplesPerPixel;
        BitsPerSample = bitsPerSample;
        _data = new byte[TotalBytes];
    }

    /// <summary>
    /// Exposes the backing array directly, so writes through this span change the stored pixels.
    /// </summary>
    public Span<byte> Data => _data;

    public ReadOnlySpan<byte> GetPixel(int x, int y)
    {
        if (x < 0 || x >= Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        // Example: in a 10-pixel-wide, 3-sample buffer, pixel (2, 1) starts at (1 * 10 + 2) * 3 =
        // 36 and covers bytes 36 to 38.
        int index = (y * Width + x) * BytesPerPixel;
        return _data.AsSpan(index, BytesPerPixel);
    }

    public ReadOnlySpan<byte> GetPixelClamped(int x, int y)
    {
        // Out-of-range coordinates snap to the nearest edge pixel instead of throwing; in a 4 x 4
        // buffer, (-3, 5) reads pixel (0, 3).
        x = Math.Clamp(x, 0, Width - 1);
        y = Math.Clamp(y, 0, Height - 1);
        int index = (y * Width + x) * BytesPerPixel;
        return _data.AsSpan(index, BytesPerPixel);
    }

    public void SetPixel(int x, int y, ReadOnlySpan<byte> values)
    {
        if (x < 0 || x >= Width)
            throw new ArgumentOutOfRangeException(nameof(x));
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException(nameof(y));
        // The length must match exactly one pixel, so both partial writes and extra bytes are
        // refused.
        if (values.Length != BytesPerPixel)
            throw new ArgumentException($"Expected {BytesPerPixel} bytes, got {values.Length}", nameof(values));

        int index = (y * Width + x) * BytesPerPixel;
        values.CopyTo(_data.AsSpan(index, BytesPerPixel));
    }

    /// <summary>
    /// Copies pixelCount pixels from sourceData, starting at sourceOffset, into the start of row y;
    /// pixels past pixelCount in that row keep their old values.
    /// </summary>
    public void SetRow(int y, byte[] sourceData, int sourceOffset, int pixelCount)
    {
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException(nameof(y));
        if (pixelCount > Width)
            throw new ArgumentOutOfRangeException(nameof(pixelCount));

        int destinationIndex = y * Width * BytesPerPixel;
        int countInBytes = pixelCount * BytesPerPixel;
        Array.Copy(sourceData, sourceOffset, _data, destinationIndex, countInBytes);
    }

    public Span<byte> GetRowSpan(int y)
    {
        if (y < 0 || y >= Height)
            throw new ArgumentOutOfRangeException(nameof(y));

        int index = y * Width * BytesPerPixel;
        return _data.AsSpan(index, Width * BytesPerPixel);
    }

    /// <summary>
    /// Returns the backing array itself rather than a copy.
    /// </summary>
    public byte[] ToBytes() => _data;

    public void Clear() => Array.Clear(_data, 0, _data.Length);

    /// <summary>
    /// Samples at fractional coordinates by weighting the four surrounding pixels and writes
    /// SamplesPerPixel bytes to output. Points more than one pixel outside the image return false
    /// with those bytes zeroed.
    /// </summary>
    public bool InterpolateBilinear(double x, double y, Span<byte> output)
    {
        if (output.Length < BytesPerPixel)
            throw new ArgumentException($"Output span must be at least {BytesPerPixel} bytes");

        // A one-pixel margin on each side is still accepted; such points are clamped below and
        // take edge values, so x = -0.5 reads column 0.
        if (x < -1 || x >= Width + 1 || y < -1 || y >= Height + 1)
        {
            output.Slice(0, BytesPerPixel).Clear();
            return false;
        }

        // Example with Width 4: x = 3.0 becomes 2.9999, giving x0 = 2, x1 = 3 and fractionX
        // 0.9999, so the result is almost exactly column 3.
        x = Math.Clamp(x, 0, Width - 1 - InterpolationBoundaryEpsilon);
        y = Math.Clamp(y, 0, Height - 1 - InterpolationBoundaryEpsilon);

        int x0 = (int)Math.Floor(x);
        int y0 = (int)Math.Floor(y);
        int x1 = Math.Min(x0 + 1, Width - 1);
        int y1 = Math.Min(y0 + 1, Height - 1);

        double fractionX = x - x0;
        double fractionY = y - y0;
        double inverseFractionX = 1.0 - fractionX;
        double inverseFractionY = 1.0 - fractionY;

        // The four weights sum to 1; at x = 1.25, y = 0.5 they are 0.375, 0.125, 0.375 and 0.125.
        double topLeftWeight = inverseFractionX * inverseFractionY;
        double topRightWeight = fractionX * inverseFractionY;
        double bottomLeftWeight = inverseFractionX * fractionY;
        double bottomRightWeight = fractionX * fractionY;

        var topLeftPixel = GetPixelClamped(x0, y0);
        var topRightPixel = GetPixelClamped(x1, y0);
        var bottomLeftPixel = GetPixelClamped(x0, y1);
        var bottomRightPixel = GetPixelClamped(x1, y1);

        for (int channel = 0; channel < SamplesPerPixel; channel++)
        {
            double interpolatedValue =
                (topLeftPixel[channel] * topLeftWeight) +
                (topRightPixel[channel] * topRightWeight) +
                (bottomLeftPixel[channel] * bottomLeftWeight) +
                (bottomRightPixel[channel] * bottomRightWeight);

            // Math.Round rounds halves to even before the byte cast; the clamp bounds any
            // floating-point drift to 0..255.
            output[channel] = (byte)Math.Clamp(Math.Round(interpolatedValue), 0, 255);
        }

        return true;
    }

    public void Dispose()
    {
        // The flag makes repeated Dispose calls do nothing.
        if (!_disposed)
        {
            _disposed = true;
            _data = null!;
        }
    }
}
