/*
 * Writes georeferencing for an image from an affine fit. Fits rotated under 0.1 degrees go to the
 * world-file writer; larger rotations are warped by GDAL into a north-up GeoTIFF in a fresh
 * temporary folder. The warp path holds a static semaphore for its whole run because it installs a
 * GDAL error handler through a static field, collects messages into a GDalErrorHandler and pops
 * the handler in finally. GDAL is configured the first time a warp runs. The warped geotransform
 * is shifted to pixel-centre form, and WorldFileGenerator writes the files that are returned.
 */
using System.IO;
using DorneBex.Core.IO; using Galsanex.Services;
using DorneBex.DataSync.Georeferencing;
using Microsoft.Extensions.Logging;
using OSGeo.GDAL;
using OSGeo.OSR;
using Galsanex.Services.Georeferencing;
using Galsanex.Services.GeoTiff;
using Galsanex.Wpf.Services.VectorTileCreation;

namespace Galsanex.Wpf.Services.GDAL;

public class GcpGeoreferencedImageWriter : IGeoreferencedImageWriter
{
    private static bool _gdalHasBeenInitialized;
    /// <summary>
    /// Holding the pushed callback in a field keeps the delegate reachable while native code can
    /// still call it. Being non-null also marks that a handler is currently pushed.
    /// </summary>
    private static Gdal.GDALErrorHandlerDelegate? _errorHandlerDelegate;
    /// <summary>
    /// Lets one warp at a time own the shared error handler field.
    /// </summary>
    private static readonly SemaphoreSlim _warpLock = new(1, 1);
    private readonly ILogger _logger;
    private readonly WorldFileImageWriter _worldFileWriter = new((ILogger)null!);

    public GcpGeoreferencedImageWriter(ILogger<GcpGeoreferencedImageWriter> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<GeoreferencedImageResult> WriteAsync(
        FilePath imageFile,
        AffineTransformParameters transform,
        IReadOnlyList<GroundControlPoint> gcps,
        CancellationToken cancellationToken = default)
    {
        // For example, a rotation of 0.05 skips warping and passes the GCPs through, while 1.5 is
        // warped.
        if (transform.RotationDegrees < 0.1)
        {
            return await _worldFileWriter.WriteAsync(imageFile, transform, gcps, cancellationToken).ConfigureAwait(false);
        }

        _logger.LogInformation("GCP fit is rotated by {Rotation:F2}°; warping {Image} to a north-up GeoTIFF",
            transform.RotationDegrees, imageFile.Name);
        return await WarpToNorthUpAsync(imageFile, transform, cancellationToken).ConfigureAwait(false);
    }

    private async Task<GeoreferencedImageResult> WarpToNorthUpAsync(
        FilePath imageFile,
        AffineTransformParameters transform,
        CancellationToken cancellationToken)
    {
        // The lock is taken before the try, so if the wait is cancelled there is nothing to
        // release.
        await _warpLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        GDalErrorHandler gdalErrorHandler;
        try
        {
            InitializeGdal();
            // Pops any handler still pushed by this class before installing a new one for this
            // run.
            CleanUpErrorHandler();

            gdalErrorHandler = new GDalErrorHandler();
            _errorHandlerDelegate = gdalErrorHandler.HandleError;
            Gdal.PushErrorHandler(_errorHandlerDelegate);
        }
        catch
        {
            // Setup failed before the later try was entered, so its finally will not run and the
            // lock is released here.
            _warpLock.Release();
            throw;
        }

        // Each call gets its own folder named with a 32-digit GUID, so runs cannot overwrite each
        // other's files. The folder is deleted on failure and kept on success, because the
        // returned files live inside it.
        var outputDirectory = Path.Combine(
            Path.GetTempPath(),
            $"GcpWarp_{Guid.NewGuid():N}");
        var outputPath = Path.Combine(outputDirectory,
            Path.GetFileNameWithoutExtension(imageFile.FullPath) + ".tif");

        try
        {
            Directory.CreateDirectory(outputDirectory);
            cancellationToken.ThrowIfCancellationRequested();

            // Apply affine transform to create georeferenced source, then warp it north-up
            var correctedTransform = await Task.Run(() =>
            {
                // Open the source image and translate to GTiff
                var sourcePath = Path.Combine(outputDirectory,
                    Path.GetFileNameWithoutExtension(imageFile.FullPath) + "_src.tif");

                // This block runs on the thread pool and is cancelled only at the explicit checks.
                // The image is first copied to a GTiff beside the output so that georeferencing is
                // written to the copy, not the original.
                using (var dataset = Gdal.Open(imageFile.FullPath, Access.GA_ReadOnly))
                {
                    if (dataset == null)
                    {
                        throw new GeoTiffReprojectionException(
                            $"Failed to open source image: {imageFile.FullPath}");
                    }

                    var translateOptions = new GDALTranslateOptions(["-of", "GTiff"]);

                    using (var translated = Gdal.wrapper_GDALTranslate(
                               sourcePath, dataset, translateOptions, null, null))
                    {
                        if (translated == null)
                        {
                            throw new GeoTiffReprojectionException(
                                "GDAL Translate operation returned null dataset");
                        }
                    }
                }

                // Set the georeferencing from the GCP affine transform
                using (var sourceDataset = Gdal.Open(sourcePath, Access.GA_Update))
                {
                    // The six coefficients go, in A–F order, into GDAL geotransform slots 0–5. The
                    // projection is then set to WGS84 so the warp knows the source coordinates.
                    sourceDataset.SetGeoTransform(new[]
                    {
                        transform.A, transform.B, transform.C, transform.D, transform.E, transform.F
                    });

                    // Set the CRS to WGS84
                    sourceDataset.SetProjection(GetWgs84Wkt());
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Reprojecting to the same CRS makes GDAL resample the rotated grid north-up.
                // -dstalpha adds an alpha band so the area outside the rotated footprint is
                // transparent. The output is tiled and DEFLATE-compressed with predictor 2, and
                // becomes BigTIFF only if needed.
                var warpOptions = new GDALWarpAppOptions([
                    "-t_srs", "EPSG:4326",
                    "-r", "bilinear",
                    "-of", "GTiff",
                    "-dstalpha",
                    "-co", "TILED=YES",
                    "-co", "COMPRESS=DEFLATE",
                    "-co", "PREDICTOR=2",
                    "-co", "BIGTIFF=IF_SAFER"
                ]);

                var geoTransform = new double[6];

                using (var source = Gdal.Open(sourcePath, Access.GA_ReadOnly))
                using (var warped = Gdal.Warp(outputPath, [source], warpOptions, null, null))
                {
                    if (warped == null)
                    {
                        throw new GeoTiffReprojectionException(
                            "GDAL Warp operation returned null dataset");
                    }

                    // Read before the dataset is disposed. Example: a corner origin of (10.0,
                    // 50.0) with pixel size 0.001 and -0.001 and no rotation becomes a centre of
                    // (10.0005, 49.9995).
                    warped.GetGeoTransform(geoTransform);
                }

                // Clean up temp source
                File.Delete(sourcePath);

                // GDAL's geotransform uses top-left pixel corner convention:
                // origin = corner of the first pixel
                // Convert back to pixel center convention for world file / DataSyncImageWriter:
                // center = corner + 0.5 * resolution + 0.5 * rotation_coefficient
                return new AffineTransformParameters(
                    geoTransform[0] + 0.5 * geoTransform[1] + 0.5 * geoTransform[2],
                    geoTransform[1],
                    geoTransform[2],
                    geoTransform[3] + 0.5 * geoTransform[4] + 0.5 * geoTransform[5],
                    geoTransform[4],
                    geoTransform[5]);
            }, cancellationToken).ConfigureAwait(false);

            // Only CE_Failure and higher fail the call. Warnings that survive the ignore list are
            // kept in the handler but not reported.
            var errors = gdalErrorHandler.Errors
                .Where(x => x.Level >= CPLErr.CE_Failure)
                .ToList();
            if (errors.Any())
            {
                throw new GeoTiffReprojectionException(
                    $"GDAL warp failed: {string.Join("; ", errors.Select(e => e.Message))}");
            }

            // A world file is written alongside the output from the pixel-centre transform.
            var (imageFilePath, worldFilePath) = await WorldFileGenerator.GenerateGeoreferencingFilesAsync(
                outputPath, correctedTransform).ConfigureAwait(false);

            _logger.LogInformation("Warped {Image} to north-up GeoTIFF {Output}", imageFile.Name, outputPath);

            return new GeoreferencedImageResult(new FilePath(outputPath), imageFilePath, worldFilePath, null);
        }
        catch
        {
            // Any failure, including cancellation, removes the partial outputs, and the original
            // exception is rethrown.
            TryDeleteDirectory(outputDirectory);
            throw;
        }
        finally
        {
            // The handler is popped before the lock is released, so the next warp starts with no
            // handler from this run.
            CleanUpErrorHandler();
            _warpLock.Release();
        }
    }

    private static string GetWgs84Wkt()
    {
        using var srs = new SpatialReference(string.Empty);
        // This WKT for EPSG:4326 is what SetProjection writes into the source copy.
        srs.ImportFromEPSG(4326);
        srs.ExportToWkt(out var wkt, null);
        return wkt;
    }

    private void TryDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (Exception ex)
        {
            // Cleanup failures are only logged so they do not replace the exception being
            // rethrown.
            _logger.LogWarning(ex, "Failed to clean up warp output directory {Directory}", directory);
        }
    }

    private static void InitializeGdal()
    {
        // The flag is only read and set under _warpLock, so drivers are registered and exceptions
        // enabled once.
        if (_gdalHasBeenInitialized)
        {
            return;
        }

        MyGdalConfiguration.ConfigureGdal();
        Gdal.AllRegister();
        Gdal.UseExceptions();
        _gdalHasBeenInitialized = true;
    }

    private static void CleanUpErrorHandler()
    {
        // Pops only when this class pushed a handler, leaving GDAL's other handlers on the stack
        // untouched.
        if (_errorHandlerDelegate != null)
        {
            Gdal.PopErrorHandler();
            _errorHandlerDelegate = null;
        }
    }
}
