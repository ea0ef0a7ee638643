using DorneBex.Core.IO;
using DorneBex.DataSync.Georeferencing;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Galsanex.Services.GeoTiff;

namespace Galsanex.Services.Georeferencing;

/// <summary>
/// Produces north-up GeoTIFFs from ground control points whose fit is rotated/sheared relative to north by	
/// warping pixels in software instead of stamping an affine that renderers silently drop.
/// </summary>
public class GcpAffineImageWriter: IGeoreferencedImageWriter
{
	private const int StripHeight = 64;
	private const double MetersPerDegreeAtEquator = 111_320.0;
	/// <summary>
	/// Output pixel count is capped at this multiple of the source so a rotated layer's axis-aligned bounding box
	/// (which can be several times larger than the source) doesn't blow up memory or file size.
	/// </summary>
	private const double MaxOutputToSourcePixelRatio = 1.25;
	private const int OutputBytesPerPixel = 4;

	private readonly ILogger _logger;
	private readonly WorldFileImageWriter _worldFileWriter;

	/// <summary>
	/// Upper bound on the uncompressed size of the warped GeoTIFF, so the layer stays under the cloud upload size limit.
	/// </summary>
	internal long MaxOutputTiffBytes { get; init; } = 39_845_888;

	public GcpAffineImageWriter(ILogger<GcpAffineImageWriter> logger)
	{
		ArgumentNullException.ThrowIfNull(logger);
		
		_logger = logger;
		_worldFileWriter = new WorldFileImageWriter(_logger);
	}

	public async Task<GeoreferencedImageResult> WriteAsync(
		FilePath imageFile,
		AffineTransformParameters transform,
		IReadOnlyList<GroundControlPoint> gcps,
		CancellationToken cancellationToken = default)
	{
		// Below 0.1 degrees a plain world file is used, so no GeoTIFF is written and no temporary
		// directory is created.
		if(transform.RotationDegrees < 0.1) // axis-aligned enough; no rotation to bake in
		{
			return await _worldFileWriter.WriteAsync(imageFile, transform, gcps, cancellationToken).ConfigureAwait(false);
		}

		_logger.LogInformation("GCP fit is rotated by {Rotation:F2}°; warping {Image} to a north-up GeoTIFF in software",
			transform.RotationDegrees, imageFile.Name);

		// A unique directory per call keeps concurrent warps of images with the same name from
		// overwriting each other.
		string warpDirectory = Path.Combine(Path.GetTempPath(), $"GcpWarp_{Guid.NewGuid():N}");
		string outputPath = Path.Combine(warpDirectory, Path.GetFileNameWithoutExtension(imageFile.FullPath) + ".tif");

		try
		{
			Directory.CreateDirectory(warpDirectory);
			cancellationToken.ThrowIfCancellationRequested();

			// decode on the thread pool; large images can take a few seconds
			PixelBuffer source = await Task.Run(() => DecodeToRgba(imageFile), cancellationToken).ConfigureAwait(false);
			using(source)
			{
				OutputGrid grid = CalculateOutputGrid(transform, source.Width, source.Height);
				_logger.LogInformation("Warping {SrcWidth}x{SrcHeight} -> {OutWidth}x{OutHeight}",
					source.Width, source.Height, grid.Width, grid.Height);

				await using(FileStream output = File.Create(outputPath))
				{
					using TiffPixelWriter writer = TiffPixelWriter.Create(output, grid.Width, grid.Height, OutputBytesPerPixel,
						grid.North, grid.South, grid.East, grid.West, StripHeight);

					// Only one strip of output is held in memory at once, so peak memory is the
					// decoded source plus grid.Width × 64 × 4 bytes.
					for(int stripStart = 0; stripStart < grid.Height; stripStart += StripHeight)
					{
						cancellationToken.ThrowIfCancellationRequested();
						// The last strip is shorter whenever the height isn't a multiple of
						// StripHeight.
						int rowCount = Math.Min(StripHeight, grid.Height - stripStart);
						PixelBuffer outputStrip = new PixelBuffer(grid.Width, rowCount, OutputBytesPerPixel, 8);
						using(outputStrip)
						{
							await Task.Run(() => WarpStrip(source, transform, grid, outputStrip, stripStart, rowCount), cancellationToken).ConfigureAwait(false);
							writer.WriteStrip(outputStrip);
						}
					}

					writer.Complete();
				}

				// World-file origins refer to the center of the top-left pixel, hence the
				// half-pixel offsets from the grid's west and north edges.
				var northUpTransform = new AffineTransformParameters(
					grid.West + (grid.PixelWidth / 2),
					grid.PixelWidth,
					0,
					grid.North - (grid.PixelHeight / 2),
					0,
					-grid.PixelHeight);

				(string worldFile, string esriWorldFile) = await WorldFileGenerator
					.GenerateGeoreferencingFilesAsync(outputPath, northUpTransform)
					.ConfigureAwait(false);

				_logger.LogInformation("Warped {Image} to north-up GeoTIFF {Output}", imageFile.Name, outputPath);
				return new GeoreferencedImageResult(new FilePath(outputPath), worldFile, esriWorldFile,
					GeoreferencedImageResult.CalculateExtent(northUpTransform, grid.Width, grid.Height));
			}
		}
		catch
		{
			// The directory is removed only on failure; after success it holds the returned
			// GeoTIFF and its world files, which the caller uses.
			TryDeleteDirectory(warpDirectory);
			throw;
		}
	}

	/// <summary>
	/// Forward-transforms the source's four corners to size the output. The output pixel size in meters is the
	/// geometric mean of the source pixel's two axis lengths, measured at the layer's center latitude. The pixel count
	/// is capped by <see cref="MaxOutputToSourcePixelRatio"/> and by <see cref="MaxOutputTiffBytes"/>, downsampling both axes evenly.
	/// </summary>
	private OutputGrid CalculateOutputGrid(AffineTransformParameters transform, int sourceWidth, int sourceHeight)
	{
		(double X, double Y)[] cornersY =
		[
			transform.Transform(0, 0),
			transform.Transform(sourceWidth, 0),
			transform.Transform(0, sourceHeight),
			transform.Transform(sourceWidth, sourceHeight)
		];

		double north = cornersY.Max(c => c.Y);
		double south = cornersY.Min(c => c.Y);
		double east = cornersY.Max(c => c.X);
		double west = cornersY.Min(c => c.X);

		// Computed from the bounding box, not the GCPs, so the longitude scale is exact only near
		// the layer's middle and drifts toward its north and south edges.
		double centerLatitudeRadians = ((north + south) / 2) * Math.PI / 180.0;
		double metersPerXDegree = MetersPerDegreeAtEquator * Math.Cos(centerLatitudeRadians);
		// Axis lengths of one source pixel in meters: a column step moves (B, E) degrees and a row
		// step (C, F), with longitude scaled by cos(latitude) and latitude left at the equator
		// figure.
		double sourceMetersPerXPixel = Math.Sqrt(Math.Pow(transform.B * metersPerXDegree, 2) + Math.Pow(transform.E * MetersPerDegreeAtEquator, 2));
		double sourceMetersPerYPixel = Math.Sqrt(Math.Pow(transform.C * metersPerXDegree, 2) + Math.Pow(transform.F * MetersPerDegreeAtEquator, 2));
		// Geometric mean keeps the output pixel's area equal to the source pixel's, e.g. 2 m by 8
		// m source pixels give 4 m output pixels.
		double outputMetersPerPixel = Math.Sqrt(sourceMetersPerXPixel * sourceMetersPerYPixel);

		double pixelWidth = outputMetersPerPixel / metersPerXDegree;
		double pixelHeight = outputMetersPerPixel / MetersPerDegreeAtEquator;
		int width = Math.Max(1, (int)Math.Round((east - west) / pixelWidth));
		int height = Math.Max(1, (int)Math.Round((north - south) / pixelHeight));

		long sourcePixels = (long)sourceWidth * sourceHeight;
		// With 4 bytes per pixel the default limit allows 9,961,472 output pixels.
		long maxUploadPixels = MaxOutputTiffBytes / OutputBytesPerPixel;
		// The smaller of the two limits wins, and the log message below reports the upload limit
		// whenever it is the one that applies.
		long maxPixels = Math.Min((long)(sourcePixels * MaxOutputToSourcePixelRatio), maxUploadPixels);
		long outputPixels = (long)width * height;
		if(outputPixels > maxPixels)
		{
			// The square root spreads the reduction over both axes, e.g. a cap of a quarter of the
			// pixels gives scale 0.5 and halves width and height; truncation keeps the result at
			// or under the cap.
			double scale = Math.Sqrt(maxPixels / (double)outputPixels);
			width = Math.Max(1, (int)(width * scale));
			height = Math.Max(1, (int)(height * scale));
			_logger.LogInformation(maxPixels == maxUploadPixels
				? "Downsampled warp output to {Width}x{Height} so the layer stays under the cloud upload size limit" : "Capped warp output to {Width}x{Height} to bound memory", width, height);
		}

		// Pixel size is recomputed from the final width and height so the grid always spans the
		// full bounding box, even after rounding or capping.
		return new OutputGrid(width, height, north, south, east, west, (east - west) / width, (north - south) / height);
	}

	private sealed record OutputGrid(int Width, int Height, double North, double South, double East, double West, double PixelWidth, double PixelHeight);

	/// <summary>
	/// Decodes the source image at full resolution into an RGBA8 buffer; TIFFs are read through
	/// <see cref="TiffPixelReader"/>, everything else through SkiaSharp.
	/// </summary>
	private static PixelBuffer DecodeToRgba(FilePath imageFile)
	{
		using FileStream fs = new FileStream(imageFile.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);

		if(GeoImageMetaDataReader.GetImageType(fs) == GeoImageMetaDataReader.ImageType.Tiff)
		{
			using TiffPixelReader reader = TiffPixelReader.Open(fs, false);
			return reader.ReadAllRgba();
		}

		using SKCodec codec = SKCodec.Create(fs) ?? throw new NotSupportedException(
			$"Unable to decode image '{imageFile.Name}'");

		SKImageInfo targetInfo = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
		using SKBitmap bitmap = new SKBitmap(targetInfo);
		// Decoding straight into unpremultiplied RGBA8888 keeps the byte layout identical to the
		// PixelBuffer rows copied below.
		if(codec.GetPixels(targetInfo, bitmap.GetPixels()) != SKCodecResult.Success)
		{
			throw new NotSupportedException($"Unable to decode image '{imageFile.Name}'");
		}

		var decoded = new PixelBuffer(targetInfo.Width, targetInfo.Height, OutputBytesPerPixel, 8);
		ReadOnlySpan<byte> pixels = bitmap.GetPixelSpan();
		// Skia rows can be padded past width × 4 bytes, so each row is copied separately using
		// RowBytes as the stride.
		int sourceRowBytes = bitmap.RowBytes;
		int destRowBytes = targetInfo.Width * OutputBytesPerPixel;
		for(int row = 0; row < targetInfo.Height; row++)
		{
			pixels.Slice(row * sourceRowBytes, destRowBytes).CopyTo(decoded.GetRowSpan(row));
		}

		return decoded;
	}

	/// <summary>
	/// Inverse-maps each output pixel center into the source and samples it bilinearly;
	/// outside the source footprint stays transparent.
	/// </summary>
	private static void WarpStrip(PixelBuffer source, AffineTransformParameters transform, OutputGrid grid,
		PixelBuffer outputStrip, int startRow, int rowCount)
	{
		Span<byte> sampled = stackalloc byte[OutputBytesPerPixel];
		for(int row = 0; row < rowCount; row++)
		{
			// The sample point is the output pixel center in map coordinates, with rows counting
			// down from the north edge.
			double y = grid.North - ((startRow + row + 0.5) * grid.PixelHeight);
			for(int col = 0; col < grid.Width; col++)
			{
				double x = grid.West + ((col + 0.5) * grid.PixelWidth);
				(double u, double v) = transform.InverseTransform(x, y);

				// InterpolateBilinear samples at pixel centers, so shift by half a pixel
				if(source.InterpolateBilinear(u - 0.5, v - 0.5, sampled))
				{
					outputStrip.SetPixel(col, row, sampled);
				}
				else
				{
					// The buffer is cleared so pixels outside the source footprint become fully
					// transparent rather than keeping the previous pixel's color.
					sampled.Clear();
					outputStrip.SetPixel(col, row, sampled);
				}
			}
		}
	}

	private void TryDeleteDirectory(string directory)
	{
		try
		{
			// Cleanup failures are only logged so they never hide the exception being rethrown.
			if(Directory.Exists(directory))
			{
				Directory.Delete(directory, true);
			}
		}
		catch(Exception e)
		{
			_logger.LogWarning(e, "Failed to clean up warp output directory {Directory}", directory);
		}
	}
}
