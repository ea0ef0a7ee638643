using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using OSGeo.GDAL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Services;
using Galsanex.Services.GeoTiff;
using Galsanex.Wpf.Services.VectorTileCreation;

namespace Galsanex.Wpf.Services.GDAL
{
    /// <summary>
    /// Reprojects GeoTIFFs published in non-WGS84 CRS into WGS84 (EPSG:4326).
    /// </summary>
    /// <remarks>
    /// The source CRS reaches this service via
    /// <see cref="GeoImageMetaData.SourceEpsgCode"/> or
    /// <see cref="GeoImageMetaData.SourceWkt"/>.
    /// <see cref="RequiresWarp"/> decides whether a warp is needed.
    /// </remarks>
    public class GeoTiffWarpService : IGeoTiffWarpService
    {
        private static bool _gdalHasBeenInitialized;
        /// <summary>
        /// Held in a static field so the delegate passed to native GDAL stays referenced while it
        /// is on the handler stack. Only one handler is tracked at a time, shared by every
        /// instance.
        /// </summary>
        private static Gdal.GDALErrorHandlerDelegate? _errorHandlerDelegate;

        private readonly ILogger _logger;
        private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;

        /// <summary>
        /// Initializes a new instance of the <see cref="GeoTiffWarpService"/> class.
        /// </summary>
        /// <param name="logger">The logger for recording reprojection operations.</param>
        /// <param name="spatialReferenceDirectory">
        /// Directory used to look up EPSG codes for the misalignment optimization.
        /// </param>
        public GeoTiffWarpService(
            ILogger<GeoTiffWarpService> logger,
            ISpatialReferenceDirectory spatialReferenceDirectory)
        {
            _logger = logger;
            _spatialReferenceDirectory = spatialReferenceDirectory;
        }

        /// <summary>
        /// Determines whether the supplied metadata declares a source CRS that needs
        /// reprojection to WGS84.
        /// </summary>
        /// <param name="metadata">The GeoImageMetaData to inspect.</param>
        /// <returns>
        /// True if metadata is non-null and either a registered non-WGS84 EPSG code
        /// is set or a non-empty WKT is provided.
        /// </returns>
        public bool RequiresWarp(GeoImageMetaData metadata)
        {
            // Returns false for null instead of throwing. WarpToWgs84Async rejects null before it
            // calls this method.
            if (metadata == null)
            {
                return false;
            }

            if (HasRegisteredNonWgs84Epsg(metadata.SourceEpsgCode))
            {
                return true;
            }

            // A WKT counts even when SourceEpsgCode is 4326, so WKT metadata always triggers a
            // warp.
            return !string.IsNullOrWhiteSpace(metadata.SourceWkt);
        }

        /// <summary>
        /// Determines whether the warp can be <b>skipped</b> without affecting rendered
        /// output — i.e., the source CRS plus geotransform produce corner positions
        /// that already align within <paramref name="thresholdMeters"/> of where the
        /// computed WGS84 grid would put them.
        /// </summary>
        /// <param name="metadata">The source metadata.</param>
        /// <param name="thresholdMeters">Maximum allowed corner error in meters.</param>
        /// <returns>
        /// True when the optimization is safe to apply. False when the GeoTIFF should
        /// be warped through GDAL as usual.
        /// </returns>
        public Task<bool> ShouldSkipWarpAsync(GeoImageMetaData metadata, double thresholdMeters = 1.0)
        {
            return MisalignmentCalculator.ShouldSkipReprojectionAsync(
                metadata, _spatialReferenceDirectory, thresholdMeters);
        }

        /// <summary>
        /// Reprojects a GeoTIFF source raster to WGS84 (EPSG:4326) when its
        /// <see cref="GeoImageMetaData"/> declares a non-WGS84 source CRS.
        /// </summary>
        /// <param name="inputPath">The path to the source GeoTIFF file.</param>
        /// <param name="metadata">The metadata extracted from the source GeoTIFF.</param>
        /// <param name="progressNotifier">Optional callback for reporting progress.</param>
        /// <returns>
        /// The path to the warped GeoTIFF file in a temporary location, or null when
        /// no warp is needed.
        /// </returns>
        /// <exception cref="ArgumentNullException">Thrown if metadata is null.</exception>
        public async Task<string> WarpToWgs84Async(
            string inputPath,
            GeoImageMetaData metadata,
            Action<string, long?, long?>? progressNotifier)
        {
            if (metadata == null)
            {
                throw new ArgumentNullException(nameof(metadata));
            }

            // A null return, not an exception, means the caller keeps using the original file.
            if (!RequiresWarp(metadata))
            {
                _logger.LogDebug(
                    "GeoTIFF is already in WGS84 or has no recognized source CRS — no warp needed");
                return null;
            }

            string sourceLabel;
            string sourceSrs;

            if (HasRegisteredNonWgs84Epsg(metadata.SourceEpsgCode))
            {
                sourceLabel = $"EPSG:{metadata.SourceEpsgCode}";
                // A null source SRS means no -s_srs is passed, so GDAL uses the CRS stored in the
                // file itself, and the EPSG code only serves as the label.
                sourceSrs = null;
            }
            else
            {
                sourceLabel = "WKT";
                sourceSrs = metadata.SourceWkt;
            }

            return await WarpToWgs84Internal(inputPath, sourceLabel, sourceSrs, progressNotifier);
        }

        /// <summary>
        /// Accepts codes 1 to 32766 except 4326. For example, 32633 gives true, while 4326, 0 and
        /// 32767 give false.
        /// </summary>
        private static bool HasRegisteredNonWgs84Epsg(int sourceEpsgCode)
            => sourceEpsgCode != 4326 && sourceEpsgCode > 0 && sourceEpsgCode < 32767;

        private async Task<string> WarpToWgs84Internal(
            string inputPath,
            string sourceLabel,
            string sourceSrs,
            Action<string, long?, long?> progressNotifier)
        {
            InitializeGdal();

            // Clean up any previous error handler before creating a new one
            CleanUpErrorHandler();

            // Capture any GDAL errors reported during the warp.
            var errorHandler = new GDalErrorHandler();
            _errorHandlerDelegate = errorHandler.HandleError;
            Gdal.PushErrorHandler(_errorHandlerDelegate);

            try
            {
                progressNotifier?.Invoke(
                    string.Format(Properties.StringResources.GeoTiff_ReprojectingFormat, sourceLabel),
                    null, null);

                // The output name comes only from the input file name. For example, "scene.tif"
                // becomes "<temp>/scene_wgs84.tif", so two inputs with the same name in different
                // folders write to the same file.
                var outputPath = Path.Combine(
                    Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(inputPath) + "_wgs84" + Path.GetExtension(inputPath));

                // A stale file from an earlier run is removed so the warp creates a new dataset
                // rather than reusing an existing one.
                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                _logger.LogInformation(
                    "Warping GeoTIFF from {SourceLabel} to WGS84. Input: {InputPath}",
                    sourceLabel, inputPath);

                string warpedPath = await Task.Run(() => RunWithErrorHandler(errorHandler, () =>
                {
                    using (var src = Gdal.Open(inputPath, Access.GA_ReadOnly))
                    {
                        if (src == null)
                        {
                            throw new GeoTiffReprojectionException($"Failed to open source GeoTIFF: {inputPath}");
                        }

                        int sourceBandCount = src.RasterCount;
                        var band = src.GetRasterBand(1);
                        var sourceDataType = band.DataType;
                        _logger.LogInformation(
                            "Source TIFF: {Width}x{Height}, {BandCount} bands, DataType={DataType}",
                            src.RasterXSize, src.RasterYSize, sourceBandCount, sourceDataType);

                        // Only band 1 decides the bit depth. The other bands are assumed to share
                        // its type.
                        bool is16Bit =
                            sourceDataType == DataType.GDT_Int16 ||
                            sourceDataType == DataType.GDT_UInt16;

                        var warpOptionsList = new List<string>
                        {
                            "-t_srs", "EPSG:4326",
                            "-r", "bilinear",
                            "-of", "GTiff",
                            "-dstalpha",
                            "-co", "TILED=YES",
                            "-co", "COMPRESS=DEFLATE",
                            "-co", "PREDICTOR=2",
                            "-co", "BIGTIFF=IF_SAFER"
                        };

                        if (!string.IsNullOrWhiteSpace(sourceSrs))
                        {
                            warpOptionsList.AddRange(new[] { "-s_srs", sourceSrs });
                        }

                        if (is16Bit)
                        {
                            _logger.LogInformation("Source is 16-bit, converting to 8-bit");
                            // The -ot Byte option narrows each 16-bit value to the 0..255 range of
                            // the output type.
                            warpOptionsList.AddRange(new[] { "-ot", "Byte" });

                            // Each nodata list holds one value per source band. For example, 3
                            // bands give "65535 65535 65535" for the source and "0 0 0" for the
                            // output.
                            string nodataLine = string.Join(" ", Enumerable.Repeat("65535", sourceBandCount));
                            string dstNodataLine = string.Join(" ", Enumerable.Repeat("0", sourceBandCount));

                            warpOptionsList.AddRange(new[]
                            {
                                "-srcnodata", nodataLine,
                                "-dstnodata", dstNodataLine
                            });
                        }

                        var warpOptions = new GDALWarpAppOptions(warpOptionsList.ToArray());

                        // The output dataset is disposed when this block ends, which flushes the
                        // file to disk before the error check below runs.
                        using (var result = Gdal.Warp(outputPath, new[] { src }, warpOptions, null, null))
                        {
                            if (result == null)
                            {
                                throw new GeoTiffReprojectionException("GDAL Warp operation returned null dataset");
                            }

                            var outBand = result.GetRasterBand(1);
                            _logger.LogInformation(
                                "Output TIFF: {Width}x{Height}, {BandCount} bands, DataType={DataType}",
                                result.RasterXSize, result.RasterYSize, result.RasterCount, outBand.DataType);

                            return outputPath;
                        }
                    }
                }));

                // Fail when GDAL reported errors during the warp.
                var fatalErrors = errorHandler.Errors
                    .Where(x => x.Level >= CPLErr.CE_Failure)
                    .ToList();

                if (fatalErrors.Any())
                {
                    // A partly written output is deleted so no caller picks up a broken file from
                    // the temp folder.
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    string message = string.Join("; ", fatalErrors.Select(e => e.Message));
                    throw new GeoTiffReprojectionException($"GDAL warp failed: {message}");
                }

                progressNotifier?.Invoke(Properties.StringResources.GeoTiff_ReprojectionComplete, 100, 100);

                _logger.LogInformation("Successfully warped GeoTIFF to WGS84: {OutputPath}", outputPath);
                return warpedPath;
            }
            finally
            {
                // Runs on success and on exception alike, so the handler pushed above is always
                // popped.
                CleanUpErrorHandler();
            }
        }

        /// <summary>
        /// Converts a 16-bit GeoTIFF to 8-bit without reprojection.
        /// </summary>
        /// <param name="inputPath">The path to the source GeoTIFF file.</param>
        /// <param name="progressNotifier">Optional callback for reporting progress.</param>
        /// <returns>
        /// The path to the converted 8-bit GeoTIFF file in a temporary location, or null
        /// when the source is not 16-bit.
        /// </returns>
        public async Task<string> ConvertTo8BitAsync(
            string inputPath,
            Action<string, long?, long?> progressNotifier)
        {
            InitializeGdal();
            CleanUpErrorHandler();

            var errorHandler = new GDalErrorHandler();
            _errorHandlerDelegate = errorHandler.HandleError;
            Gdal.PushErrorHandler(_errorHandlerDelegate);

            try
            {
                // The file is opened here only to read the data type and is closed again. The
                // conversion reopens it on the worker thread.
                using (var src = Gdal.Open(inputPath, Access.GA_ReadOnly))
                {
                    if (src == null)
                    {
                        throw new GeoTiffReprojectionException($"Failed to open GeoTIFF: {inputPath}");
                    }

                    var dataType = src.GetRasterBand(1).DataType;
                    // Any type other than Int16 or UInt16, including 32-bit and float types,
                    // returns null with no conversion.
                    if (dataType != DataType.GDT_Int16 && dataType != DataType.GDT_UInt16)
                    {
                        _logger.LogDebug("GeoTIFF is already 8-bit, no conversion needed");
                        return null;
                    }
                }

                progressNotifier?.Invoke(
                    Properties.StringResources.GeoTiff_Converting16BitTo8Bit, null, null);

                // The output name follows the same rule as the warp, with "_8bit" appended. For
                // example, "scene.tif" becomes "<temp>/scene_8bit.tif".
                var outputPath = Path.Combine(
                    Path.GetTempPath(),
                    Path.GetFileNameWithoutExtension(inputPath) + "_8bit" + Path.GetExtension(inputPath));

                if (File.Exists(outputPath))
                {
                    File.Delete(outputPath);
                }

                _logger.LogInformation(
                    "Converting 16-bit GeoTIFF to 8-bit. Input: {InputPath}", inputPath);

                string result = await Task.Run(() => RunWithErrorHandler(errorHandler, () =>
                {
                    using (var src = Gdal.Open(inputPath, Access.GA_ReadOnly))
                    {
                        if (src == null)
                        {
                            throw new GeoTiffReprojectionException($"Failed to open source GeoTIFF: {inputPath}");
                        }

                        int sourceBands = src.RasterCount;
                        _logger.LogInformation(
                            "Source TIFF: {Width}x{Height}, {BandCount} bands",
                            src.RasterXSize, src.RasterYSize, sourceBands);

                        // No nodata mapping is given, and -scale with -ot Byte maps the source
                        // value range onto 0..255.
                        var translateOptions = new GDALTranslateOptions(new[]
                        {
                            "-ot", "Byte",
                            "-scale",
                            "-co", "TILED=YES",
                            "-co", "COMPRESS=DEFLATE",
                            "-co", "PREDICTOR=2"
                        });

                        using (var dataset = Gdal.wrapper_GDALTranslate(
                            outputPath, src, translateOptions, null, null))
                        {
                            if (dataset == null)
                            {
                                throw new GeoTiffReprojectionException(
                                    "GDAL Translate operation returned null dataset");
                            }

                            _logger.LogInformation(
                                "Output TIFF: {Width}x{Height}, {BandCount} bands, DataType={DataType}",
                                dataset.RasterXSize, dataset.RasterYSize,
                                dataset.RasterCount, dataset.GetRasterBand(1).DataType);

                            return outputPath;
                        }
                    }
                }));

                var fatalErrors = errorHandler.Errors
                    .Where(x => x.Level >= CPLErr.CE_Failure)
                    .ToList();

                // The same rule as the warp applies: only CE_Failure and above count, and the
                // partial output is removed before throwing.
                if (fatalErrors.Any())
                {
                    if (File.Exists(outputPath))
                    {
                        File.Delete(outputPath);
                    }

                    string message = string.Join("; ", fatalErrors.Select(e => e.Message));
                    throw new GeoTiffReprojectionException($"GDAL translate failed: {message}");
                }

                progressNotifier?.Invoke(
                    Properties.StringResources.GeoTiff_ConversionComplete, 100, 100);

                _logger.LogInformation(
                    "Successfully converted GeoTIFF to 8-bit: {OutputPath}", outputPath);

                return result;
            }
            finally
            {
                CleanUpErrorHandler();
            }
        }

        /// <summary>
        /// Runs GDAL work on the current worker thread with the handler pushed there too, because
        /// GDAL keeps its error handlers per thread.
        /// </summary>
        private static T RunWithErrorHandler<T>(GDalErrorHandler errorHandler, Func<T> work)
        {
            Gdal.GDALErrorHandlerDelegate handler = errorHandler.HandleError;
            Gdal.PushErrorHandler(handler);
            try
            {
                return work();
            }
            finally
            {
                Gdal.PopErrorHandler();
                // Keeps the delegate referenced while native GDAL holds it.
                GC.KeepAlive(handler);
            }
        }

        /// <summary>
        /// Initializes GDAL libraries and configuration.
        /// </summary>
        private void InitializeGdal()
        {
            // The static flag makes driver registration and configuration run once per process,
            // shared across instances.
            if (_gdalHasBeenInitialized)
            {
                return;
            }

            MyGdalConfiguration.ConfigureGdal();
            Gdal.AllRegister();
            // After this call, GDAL failures can also surface as thrown exceptions, not only
            // through the pushed error handler.
            Gdal.UseExceptions();
            _gdalHasBeenInitialized = true;
        }

        /// <summary>
        /// Removes the GDAL error handler if one was pushed.
        /// </summary>
        private void CleanUpErrorHandler()
        {
            if (_errorHandlerDelegate == null)
            {
                return;
            }

            // Pops the top of GDAL's handler stack, so a handler must have been pushed by this
            // class and still be on top.
            Gdal.PopErrorHandler();
            _errorHandlerDelegate = null;
        }
    }
}
