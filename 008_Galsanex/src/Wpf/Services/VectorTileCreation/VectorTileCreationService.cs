using Microsoft.Extensions.Logging;
using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;
using DorneBex.DataSync.IO.Import.Dxf;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using Mvvm.Core.Notification;
using ProjNet.CoordinateSystems;
using System.IO;
using Task = System.Threading.Tasks.Task;
using System.Threading.Tasks;
using Galsanex.Wpf.Properties;
using Galsanex.Services;
using Galsanex.ViewModel.Map;
using Galsanex.Wpf.Services.GDAL;
using GeographicCoordinateSystem = ProjNet.CoordinateSystems.GeographicCoordinateSystem;
using ProjectedCoordinateSystem = ProjNet.CoordinateSystems.ProjectedCoordinateSystem;

namespace Galsanex.Wpf.Services.VectorTileCreation;

public class VectorTileCreationService : IVectorTileCreationService
{
    private static Gdal.GDALErrorHandlerDelegate? _errorHandlerDelegate;

    private bool _isFinalizingConversion = false;
    private string? _fileBeingConverted = null;
    private static readonly string[] ShapeFileSideCarExtensions = [".cpg", ".dbf", ".prj", ".shx", ".sbn", ".sbx"];

    private readonly ISpatialReferenceServices _spatialReferenceServices;
    private readonly ILogger _logger;

    public VectorTileCreationService(ISpatialReferenceServices spatialReferenceServices, ILogger logger)
    {
        _spatialReferenceServices = spatialReferenceServices;
        _logger = logger;
    }

    public async Task<string> CreateVectorTileFromReferenceFile(string inputPath, Action<string, long?, long?>? progressNotifier)
    {
        // Only one conversion may run at a time per instance. The finally block resets this field
        // to empty, which IsNullOrWhiteSpace treats as idle.
        if (!string.IsNullOrWhiteSpace(_fileBeingConverted))
            throw new FileConversionInProgressException(Path.GetFileName(_fileBeingConverted));

        if (!_gdalHasBeenInitialized)
        {
            // The flag is static, so driver registration and exception mode happen once per
            // process, not per instance.
            _gdalHasBeenInitialized = true;
            // configure the necessary environment variables
            MyGdalConfiguration.ConfigureOgr();
            // Register all GDAL drivers
            Ogr.RegisterAll();
            // Enable exceptions for detailed errors
            Gdal.UseExceptions();
        }

        // Register a custom error handler
        CleanUpErrorHandlerDelegate();
        var gdalErrorHandler = new GDalErrorHandler();
        // The delegate is kept in a static field so it is not garbage-collected while native GDAL
        // still holds the callback.
        _errorHandlerDelegate = gdalErrorHandler.HandleError;
        Gdal.PushErrorHandler(_errorHandlerDelegate);

        // need to convert three character extensions to full, appropriate extensions and path
        var (GdbFound, GdbPath) = await GetCorrectedPath(inputPath);

        // From here inputPath is the path actually opened. It may be a temp copy, which the
        // finally block deletes when GdbFound is true.
        inputPath = GdbPath;

        _fileBeingConverted = inputPath;

        try
        {
            // Temporary file for storing the .mbtiles
            var tmpFile = Path.ChangeExtension(Path.GetFileName(inputPath), "mbtiles");
            // The output is written to the temp folder under the input's file name with .mbtiles.
            // Two inputs with the same name map to the same output file.
            var outputFilePath = Path.Combine(Path.GetTempPath(), tmpFile);
            // In case some crap is left over
            if (File.Exists(outputFilePath))
            {
                File.Delete(outputFilePath);
            }

            // Open the input file
            using var dataSource = Ogr.Open(inputPath, 0);
            if (dataSource == null)
            {
                throw new Exception(StringResources.Error_UnableToOpenInputFile);
            }

            // Get the driver for the output format
            using var outputDriver = Ogr.GetDriverByName("MVT") ?? throw new Exception("MVT driver is not available");

            var numberOfFeatures = GetFeatureCount(dataSource);
            // Fewer features allow deeper zoom. For example, 1,000 gives 21, 3,000 gives 20,
            // 10,000 gives 19, and 50,000 gives 18.
            var maxZoom = DetermineMaxZoom(numberOfFeatures);
            progressNotifier?.Invoke(StringResources.VectorTile_ConvertingToVectorTile, null, null);

            // Set layer creation options, needed for specific formats
            string[] layerCreateOptions = [
                "MINZOOM=0",
                $"MAXZOOM={maxZoom}",
                "DESCRIPTION=GALSANEX GENERATED"
            ];

            // Create the output data source
            using var outputDataSource =
                outputDriver.CreateDataSource(
                    outputFilePath,
                    layerCreateOptions);

            if (outputDataSource == null)
            {
                throw new Exception($"Unable to create output DataSource");
            }

            // Initialize counter
            int skipped = 0;
            int successfulCopies = 0;

            try
            {
                // Define the Spatial Reference System (SRS) for WGS84
                var targetSRS = new SpatialReference("");
                targetSRS.ImportFromProj4("+proj=longlat +datum=WGS84 ");

                CoordinateTransformation? userSelectedTransform = null;
                if (IsDxfFile(inputPath))
                {
                    userSelectedTransform = await ResolveDxfCoordinateSystemAsync(inputPath, targetSRS);
                }

                // Copy the layers
                for (int layerIdx = 0; layerIdx < dataSource.GetLayerCount(); layerIdx++)
                {
                    // Get the input layer
                    using var inputLayer = dataSource.GetLayerByIndex(layerIdx);
                    var inputLayerDef = inputLayer.GetLayerDefn();

                    var sourceSRS = inputLayer.GetSpatialRef();
                    // A transform derived from the layer's own SRS wins. The DXF selection is used
                    // only when the layer has no usable SRS.
                    var transform = GetCoordinateTransform(sourceSRS, targetSRS) ?? userSelectedTransform;

                    // Create the layer in the output file
                    using var outputLayer = outputDataSource.CreateLayer(
                        inputLayerDef.GetName(),
                        targetSRS,
                        inputLayer.GetGeomType(),
                        layerCreateOptions);

                    // Mirror all the fields
                    for (int fieldIndex = 0; fieldIndex < inputLayerDef.GetFieldCount(); fieldIndex++)
                    {
                        var inputFieldDef = inputLayerDef.GetFieldDefn(fieldIndex);
                        // The 1 passes approx_ok, which lets the driver adjust a field type it
                        // cannot store exactly instead of failing.
                        outputLayer.CreateField(inputFieldDef, 1);
                    }

                    // Copy the features
                    inputLayer.ResetReading();
                    while (true)
                    {
                        // Get next input feature
                        using var inputFeature = inputLayer.GetNextFeature();
                        if (inputFeature == null)
                        {
                            break;
                        }

                        // Create new output feature, don't forget to add to output layer to add to output
                        using var outputFeature = new Feature(outputLayer.GetLayerDefn());
                        // preserve the fid
                        var fid = inputFeature.GetFID();
                        try
                        {
                            outputFeature.SetFrom(inputFeature, 0);
                            // SetFrom with 0 (non-forgiving) copies the attributes. The FID is
                            // then set explicitly so the output keeps the source feature IDs.
                            outputFeature.SetFID(fid);

                            // Process and transform the geometry
                            var geometry = inputFeature.GetGeometryRef();
                            if (geometry != null)
                            {
                                if (!GeometryIsValid(geometry))
                                {
                                    skipped++;
                                    // continue still runs the finally block, so both features are
                                    // disposed. The skipped feature does not count toward
                                    // successfulCopies.
                                    continue;
                                }

                                if (transform != null)
                                {
                                    try
                                    {
                                        geometry.Transform(transform);
                                    }
                                    catch (Exception e)
                                    {
                                        _logger.LogWarning(e, "Failed to transform geometry");
                                        skipped++;
                                        continue;
                                    }
                                }

                                // Rings are closed after reprojection so polygons written to the
                                // tiles have matching first and last points.
                                geometry.CloseRings();

                                outputFeature.SetGeometry(geometry);
                            }

                            outputLayer.CreateFeature(outputFeature);
                        }
                        finally
                        {
                            outputFeature.Dispose();
                            inputFeature.Dispose();
                        }

                        successfulCopies++;
                        // Progress is reported every 10 features to limit UI callbacks. For
                        // example, 1,234 features give 123 updates.
                        if (successfulCopies % 10 == 0)
                            progressNotifier?.Invoke(string.Format(StringResources.VectorTile_CopyingFeatureFormat, successfulCopies, numberOfFeatures), successfulCopies, numberOfFeatures);
                    }
                }
                progressNotifier?.Invoke(StringResources.VectorTile_FinishingConversion, numberOfFeatures, numberOfFeatures);
                // We are going to poll for the output file size for the next little bit. PMTiles library is super unfriendly and always writes the entire output file in one go after 30-60 seconds
                _isFinalizingConversion = true;
                // Not awaited, so conversion continues while file size is polled every 500 ms
                // until _isFinalizingConversion becomes false.
                MonitorProgressThroughOutputFileSize(progressNotifier, outputFilePath, numberOfFeatures).SafeFireAndForget(_logger);
            }
            catch (ApplicationException ex)
            {
                throw new VectorTileConversionException([ex.Message]);
            }
            finally
            {
                // Disposing the output data source makes the MVT driver write the file. GDAL
                // errors raised here are captured by the handler and checked just below.
                outputDataSource.Dispose();
                dataSource.Dispose();
            }

            _isFinalizingConversion = false; // we don't need to report progress anymore, and unlike the next method we are single threaded at this point 

            // Only errors at Error level or above abort the run and delete the partial output.
            // Lower-level messages are ignored.
            var errors = gdalErrorHandler.Errors.Where(x => x.Level >= CPLErr.CE_Failure);
            if (errors.Any())
            {
                if (File.Exists(outputFilePath))
                {
                    File.Delete(outputFilePath);
                }

                throw new VectorTileConversionException(errors.Select(x => x.Message).ToList());
            }
            if (skipped > 0)
            {
                _logger.LogWarning("Could not convert {0} features to vector tile. {1} were successfully copied", skipped, successfulCopies);
                var result = await BlockingUserNotification.ShowWarning(skipped == 1 ? StringResources.VectorTile_SkippedFeatureSingular : string.Format(StringResources.VectorTile_SkippedFeaturesPlural, skipped), StringResources.VectorTile_ConversionWarning_Title, NotificationAction.NoOp(StringResources.Dialog_Ok));
                await result;
            }

            CleanUpErrorHandlerDelegate();

            return outputFilePath;
        }
        finally
        {
            // since we are only called in one place, just clean this up here and eliminate lifecycle callbacks
            if (GdbFound)
            {
                // GdbFound is true only for KML/KMZ temp copies. Despite its name, it is false for
                // geodatabases and shapefiles, so the user's originals are never deleted.
                File.Delete(inputPath);
            }
            _isFinalizingConversion = false;
            _fileBeingConverted = string.Empty;
        }
    }

    /// <summary>
    /// Once the reference file has been added, it can take some time until it's actually done and the VectorTileCreation service gets the result of the conversion. 
    /// (It gets an 'almost there' result before conversion is finished)
    /// During that time we can track the generated output file and keep informing the user about it's progress.
    /// </summary>
    private async Task MonitorProgressThroughOutputFileSize(Action<string, long?, long?>? progressNotifier, string outputFile, long numberOfFeatures)
    {
        while (_isFinalizingConversion)
        {
            await Task.Delay(500);   // prefer 500ms over more accurate stopwatch to minimize potential for huge number of wake-ups

            var fi = new FileInfo(outputFile);
            if (fi.Exists)
            {
                var sizeInMb = fi.Length / 1048576.0;
                progressNotifier?.Invoke(string.Format(StringResources.VectorTile_FinishingConversionWithSizeFormat, sizeInMb.ToString("0.#")), numberOfFeatures, numberOfFeatures);
            }
        }
    }

    /// <summary>
    /// Uses spatial services to map a geographic coordinate system name to a projected coordinate system that can be used to transform from source to target.
    /// </summary>
    private CoordinateTransformation? GetCoordinateTransform(SpatialReference? sourceSRS, SpatialReference targetSRS)
    {
        var name = sourceSRS?.GetName();
        // A missing, unnamed or WGS84 source needs no transform. Returning null lets the caller
        // fall back to the DXF user-selected transform.
        if (sourceSRS == null || string.IsNullOrWhiteSpace(name) || name is "WGS 84" or "WGS_84")
        {
            return null;
        }
        else
        {
            sourceSRS.ExportToProj4(out var proj4);

            var comparer = new GeographicCoordinateSystemComparer();

            // search for match
            var results = _spatialReferenceServices.Directory.LocalCache.Search(name).Result
                ?.Select(c => c is ProjectedCoordinateSystem p ? p.GeographicCoordinateSystem : c as GeographicCoordinateSystem)
                .Where(g => g?.HorizontalDatum?.Wgs84Parameters != null)
                .Distinct(comparer)
                .ToList();

            if (results != null)
            {
                GeographicCoordinateSystem? match;
                // With one candidate it is used directly. With several, a candidate whose datum
                // name equals the source DATUM value is preferred. Otherwise the first candidate
                // is used, and every candidate has shift parameters after the filter above.
                if (results.Count == 1)
                {
                    match = results[0];
                }
                else
                {
                    var datum = sourceSRS.GetAttrValue("DATUM", 0);    // this gets the datum value of the SRS coordinate system.
                    match = results.FirstOrDefault(match => match.HorizontalDatum?.Name == datum);
                    if (match == null)
                    {
                        _logger.LogWarning("Failed to find an exact match for datum: {Datum}", datum);

                        // try to find a match with wgs84parameters
                        match = results.FirstOrDefault(match => match.HorizontalDatum?.Wgs84Parameters != null);
                    }
                }

                // lets extract the datum parameters from the match, create a new proj4 string with the datum parameters, and use that to create the sourceSRS
                if (match != null)
                {
                    // Takes the text between the first '[' and its closing bracket of the TOWGS84
                    // WKT element, i.e. the comma-separated shift values, and appends them to the
                    // PROJ string as +towgs84.
                    var parms = match.HorizontalDatum.Wgs84Parameters.WKT.Split('[')[1].Trim(']');

                    var proj4WithDatum = proj4 + " +towgs84=" + parms;

                    _logger.LogInformation($"Using datum {match.HorizontalDatum.Name} shift {parms} for {name}");

                    // if we are chainging the datum, the geometry will be transformed to WGS84 and the output tiles will be written with a WGS84 SRS
                    var result = sourceSRS.SetFromUserInput(proj4WithDatum);
                }
            }

            return new CoordinateTransformation(sourceSRS, targetSRS);
        }
    }

    private static async Task<(bool, string)> GetCorrectedPath(string inputPath)
    {
        var extension = Path.GetExtension(inputPath).ToLower();

        // catch shapefile sidecar files before anything else — fuzzy filenames have no .shp extension
        if (ShapeFileSideCarExtensions.Contains(extension))
        {
            var shpResult = GetCorrectedPathForShapeFileSidecar(inputPath, extension);
            if (shpResult.HasValue)
                return shpResult.Value;
        }

        if (IsInsideGeoDatabase(inputPath, out var gdbPath))
        {
            return (false, gdbPath);
        }

        return extension switch
        {
            ".kmz" => await GetCorrectedPathForKmz(inputPath),
            ".kml" => await GetCorrectedPathForKml(inputPath),
            _ => (false, inputPath)
        };
    }

    private static (bool, string)? GetCorrectedPathForShapeFileSidecar(string inputPath, string extension)
    {
        var shpPath = Path.ChangeExtension(inputPath, ".shp");
        if (!File.Exists(shpPath))
            return null;
        return (false, shpPath);
    }

    private static bool IsInsideGeoDatabase(string inputPath, out string gdbPath)
    {
        // if the limit input file is found inside a geodatabase, we need to provide the name of the geodatabase (directory)
        var directory = Directory.GetParent(inputPath);
        // Any file whose parent folder name ends in "gdb" (case-insensitive) is opened through the
        // folder, because OGR opens a file geodatabase by its directory.
        if (directory != null && directory.FullName.ToLowerInvariant().EndsWith("gdb"))
        {
            gdbPath = directory.FullName;
            return true;
        }


        gdbPath = null!;
        return false;
    }

    private static async Task<(bool, string)> GetCorrectedPathForKmz(string inputPath)
    {
        // A stale extraction folder from an earlier run is removed so ExtractToDirectory does not
        // fail on existing files.
        var tempDir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(inputPath) + "_kmz_extracted");

        if (Directory.Exists(tempDir))
            Directory.Delete(tempDir, true);

        System.IO.Compression.ZipFile.ExtractToDirectory(inputPath, tempDir);


        foreach (var kmlFile in Directory.GetFiles(tempDir, "*.kml", SearchOption.AllDirectories))
        {
            await ApplyBoolToStringFix(kmlFile);
        }

        // The rebuilt KMZ goes to the temp folder under the original file name, or a unique variant
        // when the original already lies there. It overwrites any earlier copy and is deleted after conversion.
        var fixedKmzPath = GetTempCopyPath(inputPath);
        if (File.Exists(fixedKmzPath))
            File.Delete(fixedKmzPath);

        System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, fixedKmzPath);

        Directory.Delete(tempDir, true);

        return (true, fixedKmzPath);
    }

    private static async Task<(bool, string)> GetCorrectedPathForKml(string inputPath)
    {
        var tempFile = GetTempCopyPath(inputPath);
        if (File.Exists(tempFile))
            File.Delete(tempFile);
        File.Copy(inputPath, tempFile);

        await ApplyBoolToStringFix(tempFile);
        return (true, tempFile);
    }

    private static string GetTempCopyPath(string inputPath)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(inputPath));
        if (string.Equals(Path.GetFullPath(tempPath), Path.GetFullPath(inputPath), StringComparison.OrdinalIgnoreCase))
            tempPath = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(inputPath) + "_" + Path.GetFileNameWithoutExtension(Path.GetRandomFileName()) + Path.GetExtension(inputPath));
        return tempPath;
    }

    private static bool IsDxfFile(string path) =>
        Path.GetExtension(path).Equals(".dxf", StringComparison.OrdinalIgnoreCase);

    private async Task<CoordinateTransformation?> ResolveDxfCoordinateSystemAsync(string inputPath, SpatialReference targetSRS)
    {
        var content = await File.ReadAllTextAsync(inputPath).ConfigureAwait(false);
        var bounds = DxfCrsResolver.GetBoundsFromHeader(content);

        var handler = new Galsanex.Data.Import.Dxf.DxfImportUserInteraction(_logger);

        var selectedCs = await DxfCrsResolver.ResolveAsync(content, bounds, handler, _spatialReferenceServices, _logger).ConfigureAwait(false);
        if (selectedCs == null)
            throw new OperationCanceledException("Coordinate system selection was cancelled by the user.");

        var sourceSrs = new SpatialReference("");
        try
        {
            var wkt = selectedCs.WKT;
            sourceSrs.ImportFromWkt(ref wkt);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse WKT for coordinate system {CRS}", selectedCs.Name);
            throw new VectorTileConversionException([$"The selected coordinate system '{selectedCs.Name}' could not be used: {ex.Message}"]);
        }

        return new CoordinateTransformation(sourceSrs, targetSRS);
    }

    private long GetFeatureCount(DataSource dataSource)
    {
        var result = (long)0;
        var layersCount = dataSource.GetLayerCount();
        for (var layerIdx = 0; layerIdx < layersCount; layerIdx++)
        {
            var inputLayer = dataSource.GetLayerByIndex(layerIdx);
            // Passing 0 means no forced scan. Some drivers return -1 when the count is not
            // cheap, in which case the count is computed with a forced scan.
            var count = inputLayer.GetFeatureCount(0);
            if (count < 0)
                count = inputLayer.GetFeatureCount(1);
            result += count;
        }

        return result;
    }

    private int DetermineMaxZoom(long featureCount)
    {
        int maxZoom;
        if (featureCount < 5_000)
        {
            maxZoom = featureCount < 2_500 ? 21
                : 20;
        }
        else if (featureCount < 20_000)
        {
            maxZoom = 19;
        }
        else
        {
            maxZoom = 18;
        }

        return maxZoom;
    }

    private static bool _gdalHasBeenInitialized = false;
    private void CleanUpErrorHandlerDelegate()
    {
        if (_errorHandlerDelegate != null)
        {
            Gdal.PopErrorHandler();
            // clean things up immediately
            _errorHandlerDelegate = null;
        }
    }

    /// <summary>
    /// not ideal, but works
    /// </summary>
    private static async Task ApplyBoolToStringFix(string kmlFilePath)
    {
        var text = await File.ReadAllTextAsync(kmlFilePath);

        // Every type="bool" attribute is rewritten as type="string", ignoring case. The file is
        // rewritten only when such a match exists.
        if (text.Contains("type=\"bool\"", StringComparison.OrdinalIgnoreCase))
        {
            text = text.Replace("type=\"bool\"", "type=\"string\"", StringComparison.OrdinalIgnoreCase);
            await File.WriteAllTextAsync(kmlFilePath, text);
        }
    }

    /// <summary>
    /// Check if the geometry is valid.
    /// </summary>
    /// <param name="geometry">The geometry to check.</param>
    /// <returns>True if the geometry is valid, false otherwise.</returns>
    private bool GeometryIsValid(Geometry geometry)
    {
        // Sub-geometries are validated recursively. One invalid part makes the whole feature
        // invalid.
        for (var i = 0; i < geometry.GetGeometryCount(); i++)
        {
            if (!GeometryIsValid(geometry.GetGeometryRef(i)))
            {
                return false;
            }
        }

        // Iterate through each point in the geometry
        var pointCount = geometry.GetPointCount();
        for (var i = 0; i < pointCount; i++)
        {
            var point = new double[3];
            geometry.GetPoint(i, point);

            // Check if the point's coordinates are valid numbers
            if (double.IsNaN(point[0]) || double.IsNaN(point[1]))
            {
                return false;
            }

            // Check if the Z coordinate is NaN and set it to 0 if it is
            if (double.IsNaN(point[2]))
            {
                _logger.LogDebug("Converting NaN Z to 0");
                geometry.SetPoint(i, point[0], point[1], 0);
            }
        }

        return true;
    }
}
