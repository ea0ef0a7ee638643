using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync.Georeferencing;

namespace Galsanex.Services.Georeferencing;

/// <summary>
/// Produces a 2D georeferenced image that keeps its affine transform and
/// control points.
/// </summary>
public interface IGeoreferencedImageWriter
{
    /// <summary>
    /// Axis-aligned rotation threshold (degrees).
    /// </summary>
    public const double MaxAxisAlignedRotationDegrees = 0.1;

    /// <summary>
    /// Writes a georeferenced image from an existing image file.
    /// </summary>
    /// <param name="imageFile">Input image.</param>
    /// <param name="transform">Affine transform parameters.</param>
    /// <param name="gcps">GCP set (may be empty for a bitmap-only write).</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<GeoreferencedImageResult> WriteAsync(
        FilePath imageFile,
        AffineTransformParameters transform,
        IReadOnlyList<GroundControlPoint> gcps,
        CancellationToken cancellationToken = default);
}
