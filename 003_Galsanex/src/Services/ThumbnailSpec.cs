namespace Galsanex.Services;

public static class ThumbnailSpec
{
    // Cap for the long edge of a thumbnail
    public const int MaxPixelSize = 192;

    public const int JpegQuality = 75;

    // Scale a source size to the largest size that fits inside maxWidth x maxHeight without
    // scaling up. Aspect ratio preserved, result clamped to be at least 1
    public static (int width, int height) FitWithin(double sourceWidth, double sourceHeight, int maxWidth, int maxHeight)
    {
        if (sourceWidth <= 0 || sourceHeight <= 0 || double.IsNaN(sourceWidth) || double.IsNaN(sourceHeight))
        {
            throw new ArgumentOutOfRangeException(nameof(sourceWidth), $"Invalid source size {sourceWidth}x{sourceHeight}");
        }
        if (maxWidth <= 0 || maxHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxWidth), $"Invalid thumbnail bounds {maxWidth}x{maxHeight}");
        }

        // Capping the scale at 1.0 keeps small images at their own size. For example, 4000x3000
        // into 192x192 gives scale 0.048 and a 192x144 result.
        var scale = Math.Min(1.0, Math.Min(maxWidth / sourceWidth, maxHeight / sourceHeight));
        // Rounding can reach zero for very thin images, so each edge is kept at no less than 1.
        var width = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var height = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        // A final clamp keeps rounding from pushing an edge past the bounds.
        return (Math.Min(width, maxWidth), Math.Min(height, maxHeight));
    }
}
