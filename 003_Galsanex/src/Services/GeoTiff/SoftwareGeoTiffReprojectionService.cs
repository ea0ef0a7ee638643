/*
 * Reprojects GeoTIFF images into WGS84 and converts 16-bit TIFFs to 8-bit RGBA, with each result
 * returned as an in-memory TIFF stream. ShouldReprojectAsync decides from the source CRS whether
 * reprojection is worth doing. ReprojectToWgs84Async builds a coordinate transformer from the EPSG
 * code or WKT and sizes the output grid with CalculateOutputDimensions. It then reads the whole
 * source image into one RGBA buffer and fills the output in sequential 64-row strips through
 * ProcessStrip, which samples that shared, read-only buffer. ConvertTo8BitAsync writes strips the
 * same way but copies pixels without transforming coordinates.
 */
using DorneBex.DataSync; using Galsanex.Storage; using Galsanex.Model;
using GARRINIX.CoordinateSystems; using Galsanex.Data;

using Microsoft.Extensions.Logging;

using System.Drawing;

namespace Galsanex.Services.GeoTiff;

/// <summary>
/// Software implementation of GeoTIFF reprojection service.
/// Uses managed memory buffers and processes the output image in strips.
/// </summary>
public sealed class SoftwareGeoTiffReprojectionService : ISoftwareGeoTiffReprojectionService
{
    /// <summary>
    /// Used both for the misalignment check in ShouldReprojectAsync and to build the coordinate
    /// transformer for reprojection.
    /// </summary>
    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    private readonly ILogger _logger;

    /// <summary>
    /// Strip height for processing large images in chunks.
    /// </summary>
    private const int StripHeight = 64;

    /// <summary>
    /// Approximate meters per degree at the equator.
    /// </summary>
    private const double MetersPerDegreeAtEquator = 111320.0;

    /// <summary>
    /// Initializes a new instance of <see cref="SoftwareGeoTiffReprojectionService"/>.
    /// </summary>
    /// <param name="spatialReferenceDirectory">The spatial reference directory for CRS lookup.</param>
    /// <param name="logger">The logger instance.</param>
    public SoftwareGeoTiffReprojectionService(
        ISpatialReferenceDirectory spatialReferenceDirectory,
        ILogger logger)
    {
        // Both dependencies are required; a null argument fails here rather than later, during a
        // reprojection.
        _spatialReferenceDirectory = spatialReferenceDirectory ?? throw new ArgumentNullException(nameof(spatialReferenceDirectory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc/>
    public async Task<bool> ShouldReprojectAsync(GeoImageMetaData metadata, double thresholdMeters = 1.0)
    {
        // Already WGS84, no reprojection needed
        if (metadata.SourceEpsgCode == SpatialReferenceDirectory.Wgs84Srid)
        {
            // WGS84 sources never need work, so the misalignment check and the WKT fallback are
            // both skipped.
            return false;
        }

        // Check whether the misalignment without reprojection stays within the threshold
        var hasValidEpsgCode = metadata.SourceEpsgCode > 0 && metadata.SourceEpsgCode < GeoImageMetaDataReader.UserDefinedEpsg;
        // An EPSG code counts only when it is strictly above zero and below the user-defined
        // marker; codes outside that range fall through to the WKT test.
        if (hasValidEpsgCode)
        {
            var skip = await MisalignmentCalculator.ShouldSkipReprojectionAsync(
                metadata, _spatialReferenceDirectory, thresholdMeters);
            // The calculator answers whether reprojection can be skipped, so its result is
            // inverted to answer whether to reproject.
            return !skip;
        }

        // If we have WKT but no EPSG code, we need reprojection
        return !string.IsNullOrWhiteSpace(metadata.SourceWkt);
    }

    /// <inheritdoc/>
    public async Task<Stream> ReprojectToWgs84Async(
        Stream inputStream,
        GeoImageMetaData metadata,
        IProgress<ReprojectionProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputStream);
        ArgumentNullException.ThrowIfNull(metadata);

        // ShouldReprojectAsync returns false for a WGS84 source, but this method rejects the same
        // input with an exception.
        if (metadata.SourceEpsgCode == SpatialReferenceDirectory.Wgs84Srid)
        {
            throw new ArgumentException(
                $"Image is already in WGS84 (EPSG:{metadata.SourceEpsgCode}), no reprojection needed",
                nameof(metadata));
        }

        var hasValidEpsgCode = metadata.SourceEpsgCode > 0 && metadata.SourceEpsgCode < GeoImageMetaDataReader.UserDefinedEpsg;
        var hasWkt = !string.IsNullOrWhiteSpace(metadata.SourceWkt);
        // A usable source CRS needs either an in-range EPSG code or non-blank WKT; with neither
        // there is nothing to build a transformer from.
        if (!hasValidEpsgCode && !hasWkt)
        {
            throw new ArgumentException(
                $"No valid source CRS: SourceEpsgCode={metadata.SourceEpsgCode} and no SourceWkt",
                nameof(metadata));
        }

        _logger.LogInformation(
            "Reprojecting {Width}x{Height} image from {Source} to WGS84",
            metadata.ImageSize.Width, metadata.ImageSize.Height,
            hasValidEpsgCode ? $"EPSG:{metadata.SourceEpsgCode}" : "WKT-defined CRS");

        progress?.Report(ReprojectionProgress.Starting);

        // When both an EPSG code and WKT are present, the EPSG code wins and the WKT is ignored.
        ReprojectionCoordinateTransformer transformer = hasValidEpsgCode
            ? await ReprojectionCoordinateTransformer.CreateAsync(
                metadata.SourceEpsgCode, _spatialReferenceDirectory)
            : await ReprojectionCoordinateTransformer.CreateFromWktAsync(
                metadata.SourceWkt!, _spatialReferenceDirectory, _logger);
        // Cancellation is first honoured here, after the transformer is built and before the
        // stream is opened.
        cancellationToken.ThrowIfCancellationRequested();

        // Open the TIFF directly from the stream
        using var reader = TiffPixelReader.Open(inputStream, ownsStream: true);

        // The geographic bounding box is required here because it fixes both the output extent and
        // the georeferencing written into the output TIFF.
        var bounds = metadata.BoundingBox
            ?? throw new ArgumentException("metadata.BoundingBox is required for reprojection", nameof(metadata));
        var (outputWidth, outputHeight) =
            CalculateOutputDimensions(bounds, reader.Width, reader.Height, transformer);

        // The TIFF is written into this buffer; on failure the catch disposes it and rethrows, and
        // on success its bytes are copied out at the end.
        var outputBuffer = new MemoryStream();
        try
        {
            // Four samples per pixel match the RGBA layout that ProcessStrip writes; the writer is
            // disposed when the try block ends, before the buffer is copied.
            using var writer = TiffPixelWriter.Create(
                outputBuffer, outputWidth, outputHeight, 4,
                bounds.North, bounds.South, bounds.East, bounds.West,
                StripHeight);

            _logger.LogDebug("Reading source image...");
            using var sourceBuffer = reader.ReadAllRgba();

            // Degrees per output pixel. For example, a West of 10 and East of 11 with an output
            // width of 1000 gives 0.001° per column.
            var outputPixelWidth = (bounds.East - bounds.West) / outputWidth;
            var outputPixelHeight = (bounds.North - bounds.South) / outputHeight;

            // Pre-compute source CRS bounds in cartographic units.
            // If the TIFF has geo-tags (PixelScale and TiePoint), derive bounds from those directly.
            // Otherwise fall back to transforming the WGS84 extents.
            double srcMinX, srcMaxX, srcMinY, srcMaxY;
            // PixelToGeo at (0,0) and at (Width,Height) gives the outer corners of the grid. Min
            // and Max then make the bounds independent of which way the axes run.
            if (reader.PixelScale is not null && reader.TiePoint is not null)
            {
                var (left, top) = reader.PixelToGeo(0, 0);
                var (right, bottom) = reader.PixelToGeo(reader.Width, reader.Height);
                srcMinX = Math.Min(left, right);
                srcMaxX = Math.Max(left, right);
                srcMinY = Math.Min(top, bottom);
                srcMaxY = Math.Max(top, bottom);
            }
            else
            {
                // Without geo-tags, only the south-west and north-east WGS84 corners are
                // transformed, and their results are used directly as the minimum and maximum.
                var (minX, minY) = transformer.FromWgs84(bounds.West, bounds.South);
                var (maxX, maxY) = transformer.FromWgs84(bounds.East, bounds.North);
                srcMinX = minX; srcMaxX = maxX; srcMinY = minY; srcMaxY = maxY;
            }

            var context = new ReprojectionContext
            {
                SourceBuffer = sourceBuffer,
                SourceWidth = reader.Width,
                SourceHeight = reader.Height,
                OutputBounds = bounds,
                OutputWidth = outputWidth,
                OutputPixelWidth = outputPixelWidth,
                OutputPixelHeight = outputPixelHeight,
                SrcMinX = srcMinX,
                SrcMaxX = srcMaxX,
                SrcMinY = srcMinY,
                SrcMaxY = srcMaxY,
                Transformer = transformer,
            };

            // Ceiling division. For example, 130 output rows give (130+63)/64 = 3 strips, and the
            // last strip has min(64, 130−128) = 2 rows.
            var stripCount = (outputHeight + StripHeight - 1) / StripHeight;

            for (var strip = 0; strip < stripCount; strip++)
            {
                // Cancellation is checked between strips, so a strip that has already started runs
                // to completion.
                cancellationToken.ThrowIfCancellationRequested();

                var startRow = strip * StripHeight;
                var rowCount = Math.Min(StripHeight, outputHeight - startRow);

                PixelBuffer? currentPage = null;
                try
                {
                    // Each strip gets its own buffer, so ProcessStrip never shares output memory.
                    // The finally block disposes it even if processing or writing throws.
                    currentPage = new PixelBuffer(outputWidth, rowCount, samplesPerPixel: 4, bitsPerSample: 8);
                    // The per-pixel transform and interpolation run off the calling thread, and
                    // strips are still awaited one at a time so the writer receives them top to
                    // bottom.
                    await Task.Run(() => ProcessStrip(context, currentPage, startRow, rowCount), cancellationToken);
                    writer.WriteStrip(currentPage);
                    progress?.Report(ReprojectionProgress.Processing(strip + 1, stripCount));
                }
                finally
                {
                    currentPage?.Dispose();
                }
            }

            // Called only after every strip has been written.
            writer.Complete();
        }
        catch
        {
            outputBuffer.Dispose();
            throw;
        }

        progress?.Report(ReprojectionProgress.Complete);
        _logger.LogInformation("Reprojection complete");

        // ToArray copies the written bytes, so the returned stream is independent of outputBuffer.
        return new MemoryStream(outputBuffer.ToArray(), writable: false);
    }

    /// <summary>
    /// Shared reprojection context for strip processing.
    /// </summary>
    private sealed class ReprojectionContext
    {
        /// <summary>
        /// Holds the whole source image as 8-bit RGBA, read by every strip through bilinear
        /// interpolation.
        /// </summary>
        public required PixelBuffer SourceBuffer { get; init; }
        public required int SourceWidth { get; init; }
        public required int SourceHeight { get; init; }
        public required GeographicExtent OutputBounds { get; init; }
        public required int OutputWidth { get; init; }
        /// <summary>
        /// Degrees of longitude per output column, and on the next line degrees of latitude per
        /// output row, as computed in ReprojectToWgs84Async.
        /// </summary>
        public required double OutputPixelWidth { get; init; }
        public required double OutputPixelHeight { get; init; }

        /// <summary>
        /// Source CRS bounds in cartographic units.
        /// </summary>
        public required double SrcMinX { get; init; }
        public required double SrcMaxX { get; init; }
        public required double SrcMinY { get; init; }
        public required double SrcMaxY { get; init; }

        /// <summary>
        /// Maps each WGS84 output pixel centre into the source CRS.
        /// </summary>
        public required ReprojectionCoordinateTransformer Transformer { get; init; }
    }

    /// <summary>
    /// Converts a 16-bit TIFF to an 8-bit RGBA TIFF held in memory.
    /// Returns <c>null</c> when the TIFF is already 8-bit.
    /// </summary>
    public async Task<Stream> ConvertTo8BitAsync(
        Stream inputStream,
        GeoImageMetaData metadata,
        IProgress<ReprojectionProgress>? progress,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(inputStream);
        ArgumentNullException.ThrowIfNull(metadata);

        _logger.LogInformation(
            "Checking if 16-bit to 8-bit conversion is needed for {Width}x{Height} image",
            metadata.ImageSize.Width, metadata.ImageSize.Height);

        progress?.Report(ReprojectionProgress.Starting);

        using var reader = TiffPixelReader.Open(inputStream, ownsStream: true);

        if (reader.BitsPerSample != 16)
        {
            _logger.LogDebug("TIFF is already 8-bit, no conversion needed");
            // Any bit depth other than 16 takes this path and yields null, so callers must check
            // the result before using it.
            return null!;
        }

        _logger.LogInformation(
            "Converting 16-bit TIFF to 8-bit: {Width}x{Height}, {Samples} samples/pixel",
            reader.Width, reader.Height, reader.SamplesPerPixel);

        cancellationToken.ThrowIfCancellationRequested();

        var outputBuffer = new MemoryStream();
        try
        {
            // This value is only used to pass the geographic extent to the writer; the pixel grid
            // keeps the source dimensions.
            var bounds = metadata.BoundingBox;

            // Load the full image as 8-bit RGBA.
            _logger.LogDebug("Reading 16-bit source image...");
            using var sourceBuffer = reader.ReadAllRgba();

            var imageWidth = reader.Width;
            var imageHeight = reader.Height;

            // All strip writing happens inside one background task, so the token only prevents the
            // task from starting; the loop's own checks handle cancellation after that.
            await Task.Run(() =>
            {
                using var writer = TiffPixelWriter.Create(
                    outputBuffer, imageWidth, imageHeight, samplesPerPixel: 4,
                    bounds.North, bounds.South, bounds.East, bounds.West,
                    StripHeight);

                var stripCount = (imageHeight + StripHeight - 1) / StripHeight;
                // A four-byte scratch array reused for every pixel, holding R, G, B and A copied
                // from the RGBA source buffer.
                var bandData = new byte[4];

                for (var strip = 0; strip < stripCount; strip++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var startRow = strip * StripHeight;
                    var rowCount = Math.Min(StripHeight, imageHeight - startRow);

                    using var page = new PixelBuffer(imageWidth, rowCount, samplesPerPixel: 4, bitsPerSample: 8);

                    for (var y = 0; y < rowCount; y++)
                    {
                        for (var x = 0; x < imageWidth; x++)
                        {
                            var src = sourceBuffer.GetPixel(x, startRow + y);
                            bandData[0] = src[0];
                            bandData[1] = src[1];
                            bandData[2] = src[2];
                            bandData[3] = src[3];
                            page.SetPixel(x, y, bandData);
                        }
                    }

                    writer.WriteStrip(page);
                    progress?.Report(ReprojectionProgress.Processing(strip + 1, stripCount));
                    _logger.LogDebug("Converted strip {Strip}/{Total}", strip + 1, stripCount);
                }

                writer.Complete();
            }, cancellationToken);

            progress?.Report(ReprojectionProgress.Complete);
            _logger.LogInformation("16-bit to 8-bit conversion complete");

            return new MemoryStream(outputBuffer.ToArray(), writable: false);
        }
        catch
        {
            outputBuffer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Calculates output dimensions based on source extent, CRS, and resolution.
    /// </summary>
    private static (int Width, int Height) CalculateOutputDimensions(
        GeographicExtent outputBounds,
        int sourceWidth,
        int sourceHeight,
        ReprojectionCoordinateTransformer transformer)
    {
        var lonRange = outputBounds.East - outputBounds.West;
        var latRange = outputBounds.North - outputBounds.South;

        // Calculate source pixel size in source CRS units
        var (westCorner, southCorner) = transformer.FromWgs84(outputBounds.West, outputBounds.South);
        var (eastCorner, northCorner) = transformer.FromWgs84(outputBounds.East, outputBounds.North);

        var sourcePixelWidth = Math.Abs(eastCorner - westCorner) / sourceWidth;
        var sourcePixelHeight = Math.Abs(northCorner - southCorner) / sourceHeight;
        var avgSourcePixelSize = (sourcePixelWidth + sourcePixelHeight) / 2.0;

        // Convert the pixel size to degrees using the source CRS units per degree measured across the extent
        var centerLat = (outputBounds.North + outputBounds.South) / 2.0;
        var centerLatRad = centerLat * Math.PI / 180.0;

        // Source CRS units per degree, taken from the transformed corners, so projected (meter)
        // and geographic (degree) source CRSs are both handled.
        var metersPerDegreeLon = Math.Abs(eastCorner - westCorner) / lonRange;
        var metersPerDegreeLat = Math.Abs(northCorner - southCorner) / latRange;

        var pixelSizeDegreesLon = avgSourcePixelSize / metersPerDegreeLon;
        var pixelSizeDegreesLat = avgSourcePixelSize / metersPerDegreeLat;
        var outputPixelSizeDegrees = Math.Sqrt(pixelSizeDegreesLon * pixelSizeDegreesLat);

        // Continuing that example, 1° / 0.000106° gives about 9,420 pixels per side. Math.Max
        // keeps each dimension at least one pixel.
        var outputWidth = Math.Max(1, (int)Math.Round(lonRange / outputPixelSizeDegrees));
        var outputHeight = Math.Max(1, (int)Math.Round(latRange / outputPixelSizeDegrees));

        return (outputWidth, outputHeight);
    }

    /// <summary>
    /// Processes a single strip of the output image.
    /// Reads source pixels from the shared <paramref name="context"/>, reprojects them,
    /// and writes results into <paramref name="outputStrip"/>.
    /// Each call operates on a distinct <paramref name="outputStrip"/>;
    /// the context is read-only after construction.
    /// </summary>
    private static void ProcessStrip(
        ReprojectionContext context,
        PixelBuffer outputStrip,
        int startRow,
        int rowCount)
    {
        // One stack buffer holds each interpolated pixel and is reused across the whole strip, so
        // nothing is allocated per pixel.
        Span<byte> interpolatedPixel = stackalloc byte[4];

        // Source pixel width/height in cartographic units (consistent with SrcMin/Max).
        var srcUnitsPerPixelX = (context.SrcMaxX - context.SrcMinX) / context.SourceWidth;
        var srcUnitsPerPixelY = (context.SrcMaxY - context.SrcMinY) / context.SourceHeight;

        for (var localY = 0; localY < rowCount; localY++)
        {
            var outputY = startRow + localY;

            // Latitude of the row centre (the +0.5), counted down from North because output row 0
            // is the top.
            var lat = context.OutputBounds.North - (outputY + 0.5) * context.OutputPixelHeight;

            for (var outputX = 0; outputX < context.OutputWidth; outputX++)
            {
                // Longitude of the column centre, counted east from West.
                var lon = context.OutputBounds.West + (outputX + 0.5) * context.OutputPixelWidth;

                // Transform to cartographic units, then scale to source pixel fractions.
                var (cartogX, cartogY) = context.Transformer.FromWgs84(lon, lat);

                // Fractional source column. For example, SrcMinX 500000, 10 units per pixel and
                // cartogX 500125 give 12.5.
                var normalizedX = (cartogX - context.SrcMinX) / srcUnitsPerPixelX;
                // Source rows run downward from SrcMaxY, so Y is measured from the top edge to
                // keep row 0 at the north.
                var normalizedY = (context.SrcMaxY - cartogY) / srcUnitsPerPixelY;

                // InterpolateBilinear returning false leaves the pixel to the else branch.
                if (context.SourceBuffer.InterpolateBilinear(normalizedX, normalizedY, interpolatedPixel))
                {
                    outputStrip.SetPixel(outputX, localY, interpolatedPixel);
                }
                else
                {
                    // Alpha is cleared too, so output pixels with no source data come out
                    // transparent black.
                    interpolatedPixel[0] = 0;
                    interpolatedPixel[1] = 0;
                    interpolatedPixel[2] = 0;
                    interpolatedPixel[3] = 0;
                    outputStrip.SetPixel(outputX, localY, interpolatedPixel);
                }
            }
        }
    }
}
