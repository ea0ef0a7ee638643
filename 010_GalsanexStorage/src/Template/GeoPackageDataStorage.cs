using System;
using System.Linq;
using System.Threading.Tasks;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;
using Microsoft.Extensions.Logging;

namespace Galsanex.Storage.Template
{
    /// <summary>
    /// A GeoPackage file as a storage: the plain tables of <see cref="GenericSqliteDataStorage"/>, listed in
    /// the GeoPackage tables (gpkg_spatial_ref_sys, gpkg_contents, gpkg_geometry_columns), with geometries
    /// written as GeoPackage binary by the geospatial converter.
    /// </summary>
    public class GeoPackageDataStorage : GenericSqliteDataStorage
    {
        public const int DefaultSrid = 4326;

        /// <summary>
        /// This definition is written only when the project SRID equals DefaultSrid; any other SRID
        /// gets "undefined".
        /// </summary>
        private const string Wgs84Definition =
            "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

        public GeoPackageDataStorage(IDebugLogger logger, IGeospatialDataConverter? geospatialConverter) : base(logger, geospatialConverter)
        {
        }

        public GeoPackageDataStorage(ILogger logger, IGeospatialDataConverter? geospatialConverter) : this(new DebugLogger(logger), geospatialConverter)
        {
        }

        /// <summary>
        /// Falls back to DefaultSrid when the base has no SRID. For example, a base value of 2056
        /// is kept, and null gives 4326.
        /// </summary>
        public override int? ProjectSrid => base.ProjectSrid ?? DefaultSrid;

        /// <summary>
        /// Creates the GeoPackage tables before the template's tables are added.
        /// </summary>
        public override async Task Create(LocalStorageInfo info, IProjectUser currentUser, ProjectTemplate? template = null, bool isEmpty = false)
        {
            // Always passes no template and isEmpty as true, so the base only creates the
            // database. The template is loaded further down, after the GeoPackage tables exist.
            await base.Create(info, currentUser, null, true);
            var srid = ProjectSrid ?? DefaultSrid;
            await Connections!.ExecuteAsync("PRAGMA application_id = 1196444487");
            await Connections.ExecuteAsync("PRAGMA user_version = 10300");
            await Connections.ExecuteAsync("CREATE TABLE IF NOT EXISTS gpkg_spatial_ref_sys (srs_name TEXT NOT NULL, srs_id INTEGER PRIMARY KEY, organization TEXT NOT NULL, organization_coordsys_id INTEGER NOT NULL, definition TEXT NOT NULL, description TEXT)");
            // INSERT OR IGNORE with fixed ids keeps rows that are already there when Create runs
            // on an existing file. The ids -1 and 0 are the undefined cartesian and undefined
            // geographic entries.
            await Connections.ExecuteAsync("INSERT OR IGNORE INTO gpkg_spatial_ref_sys VALUES (?, ?, ?, ?, ?, ?)", "Undefined cartesian SRS", -1, "NONE", -1, "undefined", null);
            await Connections.ExecuteAsync("INSERT OR IGNORE INTO gpkg_spatial_ref_sys VALUES (?, ?, ?, ?, ?, ?)", "Undefined geographic SRS", 0, "NONE", 0, "undefined", null);
            // For example, srid 4326 inserts "EPSG:4326" with the WGS 84 text, and srid 2056
            // inserts "EPSG:2056" with "undefined".
            await Connections.ExecuteAsync("INSERT OR IGNORE INTO gpkg_spatial_ref_sys VALUES (?, ?, ?, ?, ?, ?)", "EPSG:" + srid, srid, "EPSG", srid, srid == DefaultSrid ? Wgs84Definition : "undefined", null);
            await Connections.ExecuteAsync("CREATE TABLE IF NOT EXISTS gpkg_contents (table_name TEXT NOT NULL PRIMARY KEY, data_type TEXT NOT NULL, identifier TEXT UNIQUE, description TEXT DEFAULT '', last_change DATETIME NOT NULL DEFAULT (strftime('%Y-%m-%dT%H:%M:%fZ','now')), min_x DOUBLE, min_y DOUBLE, max_x DOUBLE, max_y DOUBLE, srs_id INTEGER REFERENCES gpkg_spatial_ref_sys(srs_id))");
            await Connections.ExecuteAsync("CREATE TABLE IF NOT EXISTS gpkg_geometry_columns (table_name TEXT NOT NULL, column_name TEXT NOT NULL, geometry_type_name TEXT NOT NULL, srs_id INTEGER NOT NULL, z TINYINT NOT NULL, m TINYINT NOT NULL, PRIMARY KEY (table_name, column_name))");
            // An empty column list adds the key without describing any columns. Close looks for
            // this key before listing the record tables.
            SqlTables!["gpkg_contents"] = Array.Empty<ColumnInfo>();
            if (template != null && !isEmpty)
                await LoadTemplate(template);
        }

        /// <summary>
        /// Lists the record tables (features when they hold geometry, attributes otherwise) and their
        /// geometry columns in the GeoPackage tables before the file is closed.
        /// </summary>
        public override void Close()
        {
            // Runs only for a writable connection and a storage that has gpkg_contents. Close is
            // not async, so the registration is waited on synchronously, and it must finish before
            // the base closes the connection.
            if (Connections is { IsReadonly: false } && SqlTables?.ContainsKey("gpkg_contents") == true)
                RegisterTables().GetAwaiter().GetResult();
            base.Close();
        }

        private async Task RegisterTables()
        {
            var srid = ProjectSrid ?? DefaultSrid;
            // Only record types that have a SQL table are listed. A table is listed as "features"
            // when it has at least one geospatial trait column and as "attributes" otherwise.
            foreach (var table in RecordTables.Values.Where(t => SqlTables!.ContainsKey(t.RecordType.Id)))
            {
                var geometryColumns = table.Columns.Where(c => c.Trait.DataType == DataType.GeoSpatial).ToList();
                // OR IGNORE keeps existing rows, so a table that is already listed is not updated
                // on a later close. A second table whose record type name is already used as an
                // identifier is skipped as well.
                await Connections!.ExecuteAsync("INSERT OR IGNORE INTO gpkg_contents (table_name, data_type, identifier, srs_id) VALUES (?, ?, ?, ?)",
                    table.RecordType.Id, geometryColumns.Count > 0 ? "features" : "attributes", table.RecordType.Name, srid);
                foreach (var column in geometryColumns)
                {
                    // Each geometry column is listed with the generic GEOMETRY type, with z and m
                    // set to 0.
                    await Connections.ExecuteAsync("INSERT OR IGNORE INTO gpkg_geometry_columns VALUES (?, ?, ?, ?, 0, 0)",
                        table.RecordType.Id, column.Column.Name, "GEOMETRY", srid);
                }
            }
        }

        protected override bool TryConvertGeoSpatialValueToWkb(GeoSpatialTraitData traitData, out byte[] wkb)
        {
            // The converter's bytes are used only when it reports success and returns non-null;
            // otherwise the base conversion decides.
            if (GeospatialConverter != null && GeospatialConverter.TryConvertToWkb(traitData, out var geoPackageBinary) && geoPackageBinary != null)
            {
                wkb = geoPackageBinary;
                return true;
            }

            return base.TryConvertGeoSpatialValueToWkb(traitData, out wkb);
        }

        /// <summary>
        /// Hands the storage's log lines on to an <see cref="ILogger"/>.
        /// </summary>
        private sealed class DebugLogger : IDebugLogger
        {
            private readonly ILogger _logger;

            public DebugLogger(ILogger logger) => _logger = logger;

            public void Debug(object message) => _logger.LogDebug("{Message}", message);
            public void Debug(object message, Exception exception) => _logger.LogDebug(exception, "{Message}", message);
            public void Info(object message) => _logger.LogInformation("{Message}", message);
            public void Info(object message, Exception exception) => _logger.LogInformation(exception, "{Message}", message);
            public void Warn(object message) => _logger.LogWarning("{Message}", message);
            public void Warn(object message, Exception exception) => _logger.LogWarning(exception, "{Message}", message);
            public void Error(object message) => _logger.LogError("{Message}", message);
            public void Error(object message, Exception exception) => _logger.LogError(exception, "{Message}", message);
            public void Fatal(object message) => _logger.LogCritical("{Message}", message);
            public void Fatal(object message, Exception exception) => _logger.LogCritical(exception, "{Message}", message);
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => _logger.Log(logLevel, eventId, state, exception, formatter);
            public bool IsEnabled(LogLevel logLevel) => _logger.IsEnabled(logLevel);
            public IDisposable BeginScope<TState>(TState state) where TState : notnull => _logger.BeginScope(state);
        }
    }
}
