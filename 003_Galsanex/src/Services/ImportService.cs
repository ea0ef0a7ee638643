/*
 * Adapts the shared import factory to Galsanex. It builds a CRS transform service that treats the
 * project's coordinate system as the target, creates shapefile sources that log through an
 * adapter, and supplies a resolver that turns projection WKT into a coordinate system. The
 * resolver parses the WKT with ProjNet, searches the local cache by the parsed name, and swaps in
 * a cached entry only when its horizontal datum matches and it carries WGS84 datum shift
 * parameters. Disposing the service disposes the base's spatial reference services when they
 * implement IDisposable.
 */
using Microsoft.Extensions.Logging;

using Galsanex.ViewModel;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using GARRINIX.CoordinateSystems; using Galsanex.Data;

namespace Galsanex.Services;

public sealed class ImportService : ImportFactory, IImportService, IDisposable
{
    /// <summary>
    /// The transform service is built here rather than injected, so matchProjectCrsAsTarget is true
    /// for every import this service runs. A null flowSelector throws ArgumentNullException.
    /// </summary>
    public ImportService(
        IImportFlowSelector flowSelector,
        IDataObjectImporterFactory dataObjectImporterFactory,
        IProjectManager projectManager,
        ISpatialReferenceDirectory spatialReferenceDirectory,
        ILoggerFactory loggerFactory)
        : base(
            dataObjectImporterFactory,
            new ProjectAwareCrsTransformService(
                projectManager,
                spatialReferenceDirectory,
                loggerFactory.CreateLogger<ProjectAwareCrsTransformService>(),
                matchProjectCrsAsTarget: true),
            loggerFactory)
    {
        FlowSelector = flowSelector ?? throw new ArgumentNullException(nameof(flowSelector));
    }

    public IImportFlowSelector FlowSelector { get; }

    protected override Task<Galsanex.Data.Import.ShapeFileImportableSource> CreateShapefileImportableSource(
        DorneBex.Core.IO.FilePath filePath,
        ILoggerFactory loggerFactory)
    {
        return Galsanex.Data.Import.ShapeFileImportableSource.Create(
            filePath,
            new MicrosoftLoggerAdapter(loggerFactory.CreateLogger<Galsanex.Data.Import.ShapeFileImportableSource>()));
    }

    protected override DorneBex.DataSync.IO.Import.ICoordinateSystemResolver CreateCoordinateSystemResolver(ILoggerFactory loggerFactory)
    {
        // The resolver uses the directory held by the base's spatial reference services, so it
        // searches the same local cache as the transform service.
        return new CoordinateSystemResolver(this.SpatialReferenceServices.Directory, loggerFactory.CreateLogger<CoordinateSystemResolver>());
    }

    /// <summary>
    /// Only the spatial reference services are released here; the cast skips them when they do not
    /// implement IDisposable.
    /// </summary>
    public void Dispose()
    {
        (this.SpatialReferenceServices as IDisposable)?.Dispose();
    }
}

public sealed class CoordinateSystemResolver : DorneBex.DataSync.IO.Import.ICoordinateSystemResolver
{
    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    private readonly ILogger<CoordinateSystemResolver> _logger;

    public CoordinateSystemResolver(ISpatialReferenceDirectory spatialReferenceDirectory, ILogger<CoordinateSystemResolver> logger)
    {
        _spatialReferenceDirectory = spatialReferenceDirectory;
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Returns null for blank WKT and for any parse or lookup failure. Otherwise it returns the
    /// parsed system, or a cached replacement that matches it by name search and horizontal datum
    /// and has WGS84 shift parameters.
    /// </summary>
    public async Task<ProjNet.CoordinateSystems.CoordinateSystem?> GetCoordinateSystem(string projectionWkt)
    {
        if (string.IsNullOrWhiteSpace(projectionWkt))
            return null;

        try
        {
            var factory = new ProjNet.CoordinateSystems.CoordinateSystemFactory();
            var coordinateSystem = factory.CreateFromWkt(projectionWkt);

            if (coordinateSystem is not null)
            {
                // The name only narrows the search. The datum check then filters the results, so a
                // same-name cache entry on another horizontal datum is never chosen.
                var localCoordinateSystems = await this._spatialReferenceDirectory.LocalCache.Search(coordinateSystem.Name);
                var foundCoordinateSystem = localCoordinateSystems.FirstOrDefault(f => f.IsHorizontalDatumMatch(coordinateSystem));

                // Prefer the cached coordinate system when it has WGS84 datum shift parameters.
                if (foundCoordinateSystem is not null &&
                    foundCoordinateSystem.HasWgs84DatumShiftParameters())
                {
                    this._logger.LogDebug("Using local cache CRS {crsName} because it has WGS84 datum shift parameters", foundCoordinateSystem.Name);
                    coordinateSystem = foundCoordinateSystem;
                }
            }

            return coordinateSystem;
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the cache search, is logged as a warning and
            // becomes null, so callers handle it like missing WKT.
            this._logger.LogWarning(ex, "Failed to create coordinate system from WKT {wkt}", projectionWkt);
            return null;
        }
    }
}
