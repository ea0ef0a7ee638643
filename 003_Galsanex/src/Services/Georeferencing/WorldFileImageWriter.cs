/*
 * Writes the georeferencing sidecar files for an image and reports their paths together with the
 * image's extent. WriteAsync shifts the transform to pixel centres, hands it to
 * WorldFileGenerator, then reads the image size to compute the extent. If the size cannot be read,
 * the result still returns, with a null extent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync.Georeferencing;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Galsanex.Services.Georeferencing;

public class WorldFileImageWriter : IGeoreferencedImageWriter
{
    private readonly ILogger _logger;

    public WorldFileImageWriter(ILogger logger = null)
    {
        _logger = logger ?? NullLogger.Instance;
    }

    /// <inheritdoc />
    public async Task<GeoreferencedImageResult> WriteAsync(FilePath imageFile, AffineTransformParameters transform, IReadOnlyList<GroundControlPoint> gcps, CancellationToken cancellationToken = default)
    {
        // Moves the origin by half a pixel along both axes, so for example A=100, B=2, C=0 gives
        // A=101.
        var pixelCentered = transform with
        {
            A = transform.A + 0.5 * transform.B + 0.5 * transform.C,
            D = transform.D + 0.5 * transform.E + 0.5 * transform.F,
        };

        var (worldFilePath, prjFilePath) = await WorldFileGenerator
            .GenerateGeoreferencingFilesAsync(imageFile.FullPath, pixelCentered).ConfigureAwait(false);

        var size = ReadImageSize(imageFile);
        // An empty size comes from an unsupported format or a failed read, and in either case the
        // extent is left null.
        var extent = size.IsEmpty ? null : GeoreferencedImageResult.CalculateExtent(pixelCentered, size.Width, size.Height);
        return new GeoreferencedImageResult(imageFile, worldFilePath, prjFilePath, extent);
    }

    private Size ReadImageSize(FilePath imageFile)
    {
        try
        {
            using var file = new FileStream(imageFile.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            var imageType = GeoImageMetaDataReader.GetImageType(file);
            // Only JPEG, PNG, TIFF and BMP are measured; any other type yields Size.Empty.
            return imageType
                is GeoImageMetaDataReader.ImageType.Jpeg
                or GeoImageMetaDataReader.ImageType.Png
                or GeoImageMetaDataReader.ImageType.Tiff
                or GeoImageMetaDataReader.ImageType.Bmp
                ? GeoImageMetaDataReader.GetImageSize(file, imageType, _logger)
                : Size.Empty;
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Failed to determine the size of {Image}", imageFile.Name);
            // Logging instead of throwing keeps the already written sidecar files usable.
            return Size.Empty; // ignore
        }
    }
}
