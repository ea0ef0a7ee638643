/*
 * Chooses an importer by file extension and gives each importer a logger that writes to the
 * Microsoft logging factory. GetImporter maps the extension to a provider: single-source readers
 * are wrapped so callers always get an IImportableSourceProvider. The constructor requires the
 * importer factory, the spatial reference services and the logger factory, and GetImporter and
 * GetOrchestrator use them. Subclasses can replace how shapefiles are opened and must supply a
 * coordinate system resolver.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using DorneBex.DataSync.IO.Import;
using GARRINIX.CoordinateSystems;
using Galsanex.Data;
using Galsanex.Data.Import;
using Galsanex.Data.IO.Imports;
using Microsoft.Extensions.Logging;

namespace DorneBex.DataSync.IO
{
    /// <summary>
    /// Opens an import file by its extension: CSV and shapefiles as single sources, KML and KMZ,
    /// GeoJSON, zip archives of those, and project databases (GeoPackage) as providers of several sources.
    /// </summary>
    public abstract class ImportFactory : IImportFactory
    {
        private readonly IDataObjectImporterFactory _dataObjectImporterFactory;
        private readonly ILoggerFactory _loggerFactory;

        /// <summary>
        /// All three dependencies are required; a null one throws at construction.
        /// </summary>
        protected ImportFactory(IDataObjectImporterFactory dataObjectImporterFactory, ISpatialReferenceServices spatialReferenceServices, ILoggerFactory loggerFactory)
        {
            _dataObjectImporterFactory = dataObjectImporterFactory ?? throw new ArgumentNullException(nameof(dataObjectImporterFactory));
            SpatialReferenceServices = spatialReferenceServices ?? throw new ArgumentNullException(nameof(spatialReferenceServices));
            _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        public ISpatialReferenceServices SpatialReferenceServices { get; }

        public async Task<IImportableSourceProvider> GetImporter(FilePath filePath, bool isAutoImport)
        {
            if (filePath == null) throw new ArgumentNullException(nameof(filePath));

            // Each call wraps the factory in a new adapter, which the import classes use to get
            // their loggers.
            var loggers = new LoggerAdapter(_loggerFactory);
            // The leading dot is removed and the case folded, so "Data.CSV" matches "csv". A file
            // without an extension reaches the default case.
            switch (filePath.Extension.TrimStart('.').ToLowerInvariant())
            {
                case "csv":
                    // CSV and shapefiles yield a single source; the wrapper lets them be used as
                    // providers.
                    return new ImportableSourceProviderWrapper(new CsvImportableSource(filePath, isAutoImport, loggers.GetLogger(typeof(CsvImportableSource))));
                case "shp":
                    // Virtual, so a subclass can change how shapefiles are opened; it receives the
                    // raw logger factory rather than the adapter.
                    return new ImportableSourceProviderWrapper(await CreateShapefileImportableSource(filePath, _loggerFactory).ConfigureAwait(false));
                case "kml":
                    return await KmlImportableSourceProvider.Create(filePath, loggers.GetLogger(typeof(KmlImportableSourceProvider))).ConfigureAwait(false);
                case "kmz":
                    return await KmzFileImportableSourceProvider.Extract(filePath, loggers).ConfigureAwait(false);
                case "zip":
                    // Only the CSV and zip importers receive isAutoImport; the zip importer also
                    // receives this factory.
                    return await ZipFileImportableSourceProvider.Extract(filePath, this, isAutoImport).ConfigureAwait(false);
                case "json":
                case "geojson":
                    // Both extensions go to the GeoJSON provider whatever the content is.
                    return await GeoJsonImportableSourceProvider.Create(filePath, loggers.GetLogger(typeof(GeoJsonImportableSourceProvider))).ConfigureAwait(false);
                case "gpkg":
                case "db":
                    // GeoPackage and .db files are opened with the spatial reference directory of
                    // the injected services.
                    return await DataStorageImportableSourceProvider.Create(filePath, loggers.GetLogger(typeof(DataStorageImportableSourceProvider)), SpatialReferenceServices.Directory).ConfigureAwait(false);
                default:
                    // Any other extension, including none, throws.
                    throw new NotSupportedException($"Files of type {filePath.Extension} cannot be imported");
            }
        }

        /// <summary>
        /// Every call builds a new orchestrator, with its own logger.
        /// </summary>
        public Task<ImportOrchestrator> GetOrchestrator() =>
            Task.FromResult(new ImportOrchestrator(_dataObjectImporterFactory, new LoggerAdapter(_loggerFactory).GetLogger(typeof(ImportOrchestrator))));

        protected virtual Task<ShapeFileImportableSource> CreateShapefileImportableSource(FilePath filePath, ILoggerFactory loggerFactory) =>
            ShapeFileImportableSource.Create(filePath, new LoggerAdapter(loggerFactory).GetLogger(typeof(ShapeFileImportableSource)));

        /// <summary>
        /// Subclasses must supply the coordinate system resolver, built from the same logger
        /// factory.
        /// </summary>
        protected abstract ICoordinateSystemResolver CreateCoordinateSystemResolver(ILoggerFactory loggerFactory);

        /// <summary>The import classes log through LorroMex loggers; these write to the factory's loggers.</summary>
        private sealed class LoggerAdapter(ILoggerFactory factory) : Galsanex.Ioc.ILoggerProvider
        {
            /// <summary>
            /// Each request wraps a new Microsoft logger whose category is taken from the type or
            /// the name.
            /// </summary>
            public LorroMex.Logging.ILogger GetLogger(Type type) => new MicrosoftLoggerAdapter(factory.CreateLogger(type));
            public LorroMex.Logging.ILogger GetLogger(string name) => new MicrosoftLoggerAdapter(factory.CreateLogger(name));
            /// <summary>
            /// Reports the adapter type whatever type asks.
            /// </summary>
            public Type GetLoggerType(Type requestingType) => typeof(MicrosoftLoggerAdapter);
        }
    }
}
