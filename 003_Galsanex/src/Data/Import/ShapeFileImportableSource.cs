/*
 * Reads a shapefile and its dBase attribute table for import, exposing the attribute columns plus
 * one geometry column, a record count, a default style and a stream of per-row records. Every read
 * path goes through OpenForRead, which opens a fresh reader and runs verification until one pass
 * succeeds. Verification parses the sibling .prj text, may prompt the user to choose a coordinate
 * system, and caches the geometry kind, column ordinals, style and WGS84 transform on the source.
 * The row enumerator advances one shared reader and hands out record objects that read the current
 * row on demand. Each record reprojects its geometry with the cached transform and serializes it
 * to GeoJSON with a bounding box.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GeoJSON.Net.Geometry;
using Position = GeoJSON.Net.Geometry.Position;
using LorroMex.IO; using DorneBex.Core.IO;
using LorroMex.Logging;
using GARRINIX.CoordinateSystems;
using Mvvm.Core.Notification;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Polly;
using Polly.Retry;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Configuration;
using Galsanex.ViewModel.Map;

namespace Galsanex.Data.Import
{
    public sealed class ShapeFileImportableSource : ImportableSource
    {
        /// <summary>
        /// Path of the .shp file; the .prj path and the reader's base path are both derived from
        /// it.
        /// </summary>
        private readonly FilePath _filePath;
        private readonly ILogger _logger;
        /// <summary>
        /// Well-known text of the sibling .prj file, read once in the constructor; null when no
        /// .prj exists, which later routes verification to the user prompt.
        /// </summary>
        private readonly string _projection;

        /// <summary>
        /// This field and the ones below are filled by the first successful verification in
        /// OpenForRead and then shared by every reader and record of this source.
        /// </summary>
        private GeoSpatialValueTypes _geometryValueType;
        /// <summary>
        /// Maps each dBase field name to the reader's ordinal; it stays null until verification
        /// runs, so GetOrdinal throws for every name before then.
        /// </summary>
        private Dictionary<string, int> _ordinals;
        private StyleMetaData _styleMetadata;

        /// <summary>
        /// Set only after the coordinate-system step finishes, so a verification that throws or is
        /// aborted runs again on the next open.
        /// </summary>
        private bool _verified;
        /// <summary>
        /// Null means coordinates are taken as WGS84 already and are written without reprojection.
        /// </summary>
        private ICoordinateTransformation _transformToWgs84;

        /// <summary>
        /// The .prj is read synchronously here; a missing .prj is not an error and only leaves
        /// _projection null.
        /// </summary>
        private ShapeFileImportableSource(FilePath filePath, ILogger logger) : base(logger)
        {
            _filePath = filePath ?? throw new ArgumentNullException(nameof(filePath));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            FilePath prjFile = filePath.WithExtension("prj");

            if (prjFile.Exists)
            {
                string projection = File.ReadAllText((string)prjFile);
                _projection = projection;
            }

            // For a file named roads.shp this passes "roads.shp", "roads" and the description
            // "Imported from roads.shp".
            Descriptor = new ImportableSourceDescriptor(_filePath.Name, _filePath.NameWithoutExtension, $"Imported from {_filePath.Name}");
        }

        public override ImportableSourceDescriptor Descriptor { get; }

        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.Fixed;

        /// <summary>
        /// Construction has no asynchronous work, so the returned task is already complete; an
        /// error reading the .prj is thrown directly from Create rather than through a faulted
        /// task.
        /// </summary>
        public static Task<ShapeFileImportableSource> Create(FilePath shapeFile, ILogger logger) { return Task.FromResult(new ShapeFileImportableSource(shapeFile, logger)); }


        /// <summary>
        /// Folds the Z, M and ZM variants into their base kind, so PolygonZ gives Polygon; any
        /// shape type not listed throws ImportException, which fails verification inside
        /// OpenForRead.
        /// </summary>
        private static GeoSpatialValueTypes GetGeoSpatialValueType(ShapefileDataReader reader) =>
            reader.ShapeHeader.ShapeType switch
            {
                ShapeGeometryType.Point => GeoSpatialValueTypes.Point,
                ShapeGeometryType.PointZ => GeoSpatialValueTypes.Point,
                ShapeGeometryType.PointZM => GeoSpatialValueTypes.Point,
                ShapeGeometryType.PointM => GeoSpatialValueTypes.Point,
                ShapeGeometryType.LineString => GeoSpatialValueTypes.Line,
                ShapeGeometryType.LineStringZ => GeoSpatialValueTypes.Line,
                ShapeGeometryType.LineStringZM => GeoSpatialValueTypes.Line,
                ShapeGeometryType.LineStringM => GeoSpatialValueTypes.Line,
                ShapeGeometryType.Polygon => GeoSpatialValueTypes.Polygon,
                ShapeGeometryType.PolygonZM => GeoSpatialValueTypes.Polygon,
                ShapeGeometryType.PolygonZ => GeoSpatialValueTypes.Polygon,
                ShapeGeometryType.PolygonM => GeoSpatialValueTypes.Polygon,
                _ => throw new ImportException("The geometry type is not supported")
            };

        /// <summary>
        /// Opening the reader runs verification if needed, which sets the _geometryValueType used
        /// at the end; each dBase column is listed in header order, and one column whose type
        /// ToDataType cannot map fails the whole call.
        /// </summary>
        public override async Task<IReadOnlyList<ImportableField>> GetFields()
        {
            using ShapefileDataReader? reader = await OpenForRead().ConfigureAwait(false);

            var fields = new List<ImportableField>();

            for (int i = 0; i < reader.DbaseHeader.NumFields; i++)
            {
                string name = reader.DbaseHeader.Fields[i].Name;
                int ordinal = reader.GetOrdinal(name);
                Type type = reader.GetFieldType(ordinal);
                fields.Add(new ImportableField(name, name, ToDataType(type)));
            }

            // The geometry field is always appended last, after all attribute columns.
            fields.Add(ImportableField.ForGeometry(_geometryValueType));

            return fields;
        }

        public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            // The ".prj" key is present even when no .prj file was found, in which case its value
            // is null.
            var metadata = new Dictionary<string, object> {{".prj", _projection}};
            return Task.FromResult<IReadOnlyDictionary<string, object>>(metadata);
        }

        /// <summary>
        /// Opening the reader here also runs verification, so asking for the count first can be
        /// what raises the coordinate-system prompt.
        /// </summary>
        public override async Task<int> GetRecordCount()
        {
            using ShapefileDataReader? reader = await OpenForRead().ConfigureAwait(false);
            return reader.RecordCount;
        }

        /// <summary>
        /// Nothing is opened until the returned object is enumerated, and each enumeration opens
        /// its own reader.
        /// </summary>
        public override IAsyncEnumerable<IImportableRecord> GetRecords() { return new RowEnumerator(this, _logger); }

        /// <summary>
        /// The style is created during verification with a random color, so once verification
        /// succeeds it stays the same for this source.
        /// </summary>
        public override async Task<StyleMetaData> GetStyle()
        {
            if (_styleMetadata != null) return _styleMetadata;

            // The reader is opened and immediately disposed only for the side effect of
            // verification, which assigns _styleMetadata.
            using (await OpenForRead().ConfigureAwait(false))
            {
            }

            return _styleMetadata;
        }

        /// <summary>
        /// Serves records from the cache built in verification; an unknown name throws
        /// ArgumentException instead of returning a negative ordinal.
        /// </summary>
        private int GetOrdinal(string name)
        {
            if (_ordinals == null || !_ordinals.TryGetValue(name, out int ordinal))
                throw new ArgumentException($"The ordinal for field {name} was unknown");

            return ordinal;
        }

        /// <summary>
        /// Always reports no validation error; problems with the file surface later from
        /// OpenForRead.
        /// </summary>
        public override Task<ImportableSourceValidationError> ValidateSource() { return Task.FromResult<ImportableSourceValidationError>(null); }

        /// <summary>
        /// Each call returns a new reader that the caller owns and must dispose. A missing .shp
        /// throws FileNotFoundException before any reader is created.
        /// </summary>
        private async Task<ShapefileDataReader> OpenForRead()
        {
            if (!_filePath.Exists)
                throw new FileNotFoundException("The shape file does not seem to exist", _filePath.FullPath);

            // The reader is opened from the folder plus the name without extension, so
            // data/roads.shp is opened as data/roads; wrapping it in Lazy lets the catch block
            // know whether there is anything to dispose.
            var reader = new Lazy<ShapefileDataReader>(() => Shapefile.CreateDataReader((string)_filePath.Parent!.CombineWithFilePath(_filePath.NameWithoutExtension), GeometryFactory.Default));

            try
            {
                if (!_verified)
                {
                    bool @default = false;
                    bool failedToVerifyCoordinateSystem = false;

                    // The .prj is parsed before the reader is opened; a failure is only recorded
                    // here and handled by the prompt further down.
                    if (!string.IsNullOrEmpty(_projection))
                    {
                        failedToVerifyCoordinateSystem = !VerifyCoordinateReferenceSystem();
                    }
                    else
                    {
                        _logger.Warn(".prj file does not exist for shape file");
                        // A missing .prj leads to the same prompt as a failed parse, but with a
                        // different header text.
                        @default = true;
                    }

                    // First access to reader.Value opens the file; an unsupported shape type
                    // throws here, the catch disposes the reader and _verified stays false.
                    _geometryValueType = GetGeoSpatialValueType(reader.Value);

                    _styleMetadata = new StyleMetaData(ReservedTraitData.GetDefaultGeometryIcon(_geometryValueType), SelectableIconsAndColors.GetRandomColor().HexColor);

                    // ToDictionary throws ArgumentException if the dBase header holds two fields
                    // with the same name.
                    _ordinals = reader.Value.DbaseHeader.Fields.ToDictionary(d => d.Name, d => reader.Value.GetOrdinal(d.Name));

                    // This awaits the user's choice while the reader is open. Choosing Abort,
                    // closing the dialog without a choice or closing the selector with no SRID
                    // surfaces as an IOException, and the catch block below then disposes the reader.
                    if (@default || failedToVerifyCoordinateSystem)
                        await RequestUserDefinedCoordinateSystem(failedToVerifyCoordinateSystem);

                    // This is set after the user prompt, so an aborted prompt is asked again on the
                    // next call.
                    _verified = true;
                }

                return reader.Value;
            }
            catch
            {
                // Value is only touched when already created, so a failure before the reader was
                // opened does not open the file just to close it.
                if (reader.IsValueCreated)
                    reader.Value.Dispose();

                throw;
            }
        }

        /// <summary>
        /// Shows a three-choice warning and waits until one choice completes taskCompletion. Assume
        /// WGS84 clears the transform, Specify CRS opens the selector whose Hidden handler
        /// completes the task, and Abort faults it with IOException, which propagates out of
        /// OpenForRead.
        /// </summary>
        private async Task RequestUserDefinedCoordinateSystem(bool failedToVerifyCoordinateSystem)
        {
            var taskCompletion = new TaskCompletionSource<bool>();
            // Set when the user picks Specify CRS, so a dismissed notification does not abort
            // while the selector is still pending.
            var specifying = false;
            // The header distinguishes a missing .prj from one that could not be parsed or turned
            // into a transform.
            string header = !failedToVerifyCoordinateSystem ? "ShapeFile did not specify a coordinate system (.prj file)" : "Specified coordinate system (.prj file) is not currently supported by Galsanex or is corrupt";

            BlockingUserNotification notification = await BlockingUserNotification.ShowWarning($"{header}. How would you like to proceed?\n" +
                                                       Environment.NewLine +
                                                       "Assume WGS84: Assume geographic latitude/longitude coordinates in the WGS84 datum" +
                                                       Environment.NewLine +
                                                       "Specify CRS: Pick a coordinate system for this data" +
                                                       Environment.NewLine +
                                                       "Abort: do not import this data",
                                                       "Unspecified Coordinate System",
                                                       NotificationAction.ForAction(() =>
                                                       {
                                                           _logger.Info("Assuming WGS84 for shapefile import");
                                                           // Clears any transform left by an earlier attempt,
                                                           // so coordinates pass through unchanged.
                                                           _transformToWgs84 = null;
                                                           taskCompletion.SetResult(true);
                                                       }, "Assume WGS84"),
                                                       NotificationAction.ForAction(() =>
                                                       {
                                                           specifying = true;
                                                           // The returned task covers only showing the
                                                           // selector; taskCompletion is completed later by the
                                                           // selector's Hidden handler.
                                                           return SelectSpatialReference(taskCompletion);
                                                       }, "Specify CRS"),
                                                       NotificationAction.ForAction(() => taskCompletion.SetException(new IOException("ShapeFile import was aborted")), "Abort"));
            // Awaiting the notification only shows it. The import continues when one of the three
            // actions completes taskCompletion. A dialog dismissed without an action completes the
            // notification with false and aborts the import, unless the CRS selector is still open.
            if (!await notification && !specifying)
                taskCompletion.TrySetException(new IOException("ShapeFile import was aborted"));

            _logger.Debug("Awaiting external task completion to define coordinate system");
            // Resumes only when a choice has completed taskCompletion; a faulted task rethrows its
            // IOException to OpenForRead here.
            await taskCompletion.Task;
            _logger.Debug("Continuing shape file import");
        }

        /// <summary>
        /// Completion comes from the Hidden event rather than from awaiting Show, so the outcome is
        /// known only once the selector closes.
        /// </summary>
        private async Task SelectSpatialReference(TaskCompletionSource<bool> taskCompletionSource)
        {
            var sridSelector = new SpatialReferenceSearchMessage();

            sridSelector.Hidden += (_, _) =>
            {
                if (sridSelector.SelectedSystem != null)
                {
                    // A selected system replaces the transform even when no SRID is set; only the
                    // SRID check below decides success.
                    CreateCoordinateTransformation(sridSelector.SelectedSystem);
                }

                if (!sridSelector.SelectedSrid.HasValue)
                {
                    // Closing with no SRID fails the import with IOException, which
                    // RequestUserDefinedCoordinateSystem rethrows.
                    taskCompletionSource.SetException(new IOException("Shape file coordinate system was not selected."));
                }
                else
                {
                    // HasValue is true in this branch, so the result is always true.
                    taskCompletionSource.SetResult(sridSelector.SelectedSrid.HasValue);
                }
            };

            await sridSelector.Show();
        }

        /// <summary>
        /// String is checked before the numeric test; a numeric floating-point type such as double
        /// gives Decimal, an integral one such as int gives Number, and DateTimeOffset maps to
        /// DateTime. A type matching none of the checks throws ArgumentOutOfRangeException.
        /// </summary>
        private DataType ToDataType(Type type)
        {
            if (type == typeof(string)) return DataType.String;
            if (type.IsNumeric()) return type.IsFloatingPoint() ? DataType.Decimal : DataType.Number;
            if (type == typeof(byte[])) return DataType.Blob;
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return DataType.DateTime;
            if (type == typeof(bool)) return DataType.Bool;

            throw new ArgumentOutOfRangeException($"The specified type ({type.Name}) does not map to a data type");
        }

        /// <summary>
        /// Parses the .prj WKT with ProjNet and sets _transformToWgs84: null for WGS84, otherwise a
        /// transform from the parsed system. Any parse or transform error returns false, which
        /// makes OpenForRead prompt the user.
        /// </summary>
        private bool VerifyCoordinateReferenceSystem()
        {
            string projection = _projection;

            var factory = new CoordinateSystemFactory();

            try
            {
                CoordinateSystem found = factory.CreateFromWkt(projection);

                // Matching on authority code also catches a WGS84 definition parsed into a new
                // object, which reference equality alone would miss.
                if (found == SpatialReferenceDirectory.Wgs84 || found.AuthorityCode == SpatialReferenceDirectory.Wgs84.AuthorityCode)
                {
                    _transformToWgs84 = null;
                    _logger.Debug(".prj file indicates WGS84");
                }
                else if (found.Name.ContainsIgnoreCase("Mercator_Auxiliary_Sphere"))
                {
                    // A system whose name contains Mercator_Auxiliary_Sphere is replaced by
                    // ProjNet's built-in Web Mercator definition before the transform is built,
                    // instead of the parsed .prj.
                    found = factory.CreateFromWkt(ProjectedCoordinateSystem.WebMercator.WKT);
                    CreateCoordinateTransformation(found);
                }
                else
                {
                    CreateCoordinateTransformation(found);
                }

                return true;
            }
            catch (Exception e)
            {
                _logger.Warn("Failed to parse .prj file" + Environment.NewLine + projection, e);
                // Beyond the log entry, the base-class Warn records a separate message.
                Warn("The coordinate system could not be verified. Coordinates may not import as expected.");
                return false;
            }
        }

        /// <summary>
        /// Replaces _transformToWgs84; every geometry read afterwards is reprojected through it.
        /// </summary>
        private void CreateCoordinateTransformation(CoordinateSystem coordinateSystem)
        {
            _logger.Info($"Shapefile requires transformation from {coordinateSystem.Name} to WGS84");
            var transform = new CoordinateTransformationFactory();
            _transformToWgs84 = transform.CreateFromCoordinateSystems(coordinateSystem, SpatialReferenceDirectory.Wgs84);
        }

        /// <summary>
        /// Reads the shared reader's current row at the time a getter is called, not at
        /// construction, so each record must be consumed before the enumerator advances to the next
        /// row.
        /// </summary>
        private class ShapeFileImportableRecord : ParsedFieldImportableRecord
        {
            private readonly ILogger _logger;
            private readonly ShapefileDataReader _reader;
            private readonly int _rowNumber;
            private readonly ShapeFileImportableSource _source;

            public ShapeFileImportableRecord(ShapeFileImportableSource source, ShapefileDataReader reader, int rowNumber, ILogger logger)
            {
                _source = source;
                _reader = reader ?? throw new ArgumentNullException(nameof(reader));
                _rowNumber = rowNumber;
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));

                // For a source whose descriptor Id is X, row 3 gets the Id X_3 and the name "3".
                Descriptor = new ImportableRecordDescriptor($"{source.Descriptor.Id}_{rowNumber}", rowNumber.ToString(), null, source.Descriptor);
            }

            public override ImportableRecordDescriptor Descriptor { get; }

            /// <summary>
            /// A null column yields nothing; for the name or ID field a null value falls back to
            /// the 1-based row number, so row 3 yields "3".
            /// </summary>
            public override async IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
            {
                int ordinal = GetOrdinal(name);

                if (ordinal >= 0 && !_reader.IsDBNull(ordinal))
                {
                    // Each reader access runs on the thread pool through Task.Run.
                    string? value = await Task.Run(() => _reader.GetString(ordinal)).ConfigureAwait(false);
                    yield return new ParsedFieldValue<string>(value, value);
                }
                else if (ImportableField.NameField.MatchesName(name) || ImportableField.IdField.MatchesName(name))
                {
                    string rowNumber = _rowNumber.ToString();
                    yield return new ParsedFieldValue<string>(rowNumber, rowNumber);
                }
            }

            /// <summary>
            /// Yields one value read with GetInt64 when the column is non-null and nothing
            /// otherwise.
            /// </summary>
            public override async IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
            {
                int ordinal = GetOrdinal(name);

                if (ordinal >= 0 && !_reader.IsDBNull(ordinal))
                {
                    long number = await Task.Run(() => _reader.GetInt64(ordinal)).ConfigureAwait(false);
                    yield return new ParsedFieldValue<long>(number);
                }
            }

            public override async IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
            {
                int ordinal = GetOrdinal(name);

                if (ordinal >= 0 && !_reader.IsDBNull(ordinal))
                {
                    double number = await Task.Run(() => _reader.GetDouble(ordinal)).ConfigureAwait(false);
                    yield return new ParsedFieldValue<double>(number);
                }
            }

            /// <summary>
            /// Unlike the other getters, a null column gives a null result instead of an empty
            /// sequence.
            /// </summary>
            public override async Task<ParsedFieldValue<bool>?> GetBoolean(string name)
            {
                int ordinal = GetOrdinal(name);

                if (ordinal < 0 || _reader.IsDBNull(ordinal)) return null;

                bool boolean = await Task.Run(() => _reader.GetBoolean(ordinal)).ConfigureAwait(false);
                return new ParsedFieldValue<bool>(boolean);
            }

            public override async IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
            {
                int ordinal = GetOrdinal(name);

                if (ordinal >= 0 && !_reader.IsDBNull(ordinal))
                {
                    DateTime dateTime = await Task.Run(() => _reader.GetDateTime(ordinal)).ConfigureAwait(false);
                    yield return new ParsedFieldValue<DateTime>(dateTime);
                }
            }

            /// <summary>
            /// An empty geometry logs a warning and yields nothing. A multi geometry is split, so a
            /// MultiPolygon of three polygons yields three items, each typed MultiGeometry; any
            /// other geometry yields one item.
            /// </summary>
            public override async IAsyncEnumerable<ImportableGeometry?> GetGeometry(string name)
            {
                if (!ImportableField.ForGeometry(_source._geometryValueType).MatchesName(name))
                    throw new ArgumentException("The field does not match the geometry field");

                NetTopologySuite.Geometries.Geometry? geometry = _reader.Geometry;

                if (geometry.IsEmpty)
                {
                    _source.Warn("Geometry was not imported because it was empty");
                    yield break;
                }

                GeoSpatialValueTypes geometryValueType = _source._geometryValueType;

                switch (geometry)
                {
                    case NetTopologySuite.Geometries.MultiPolygon multiPolygon:
                        foreach (NetTopologySuite.Geometries.Geometry nestedGeometry in multiPolygon.Geometries)
                            yield return await GetImportableGeometry(nestedGeometry, true, geometryValueType).ConfigureAwait(false);

                        break;
                    case NetTopologySuite.Geometries.MultiPoint multiPoint:
                        foreach (NetTopologySuite.Geometries.Geometry nestedGeometry in multiPoint.Geometries)
                            yield return await GetImportableGeometry(nestedGeometry, true, geometryValueType).ConfigureAwait(false);

                        break;
                    case NetTopologySuite.Geometries.MultiLineString multiLineString:
                        foreach (NetTopologySuite.Geometries.Geometry nestedGeometry in multiLineString.Geometries)
                            yield return await GetImportableGeometry(nestedGeometry, true, geometryValueType).ConfigureAwait(false);

                        break;
                    default:
                        yield return await GetImportableGeometry(geometry, false, geometryValueType).ConfigureAwait(false);
                        break;
                }
            }

            /// <summary>
            /// Shared by all records to write NetTopologySuite geometries as GeoJSON.
            /// </summary>
            private static readonly JsonSerializer Serializer = GeoJsonSerializer.Create();

            /// <summary>
            /// Records carry no style of their own; the source's style applies.
            /// </summary>
            public override Task<StyleMetaData?> GetStyle() { return Task.FromResult((StyleMetaData)null); }

            /// <summary>
            /// Reprojects the geometry in place, writes it as GeoJSON with a fallback path, and
            /// derives a bounding box from its envelope.
            /// </summary>
            private Task<ImportableGeometry> GetImportableGeometry(NetTopologySuite.Geometries.Geometry geometry, bool isMultiGeometry, GeoSpatialValueTypes geometryValueType)
            {
                string json;

                ICoordinateTransformation transform = _source._transformToWgs84;

                if (transform is { })
                {
                    // classes are reference and because we will not use the un-transformed version passed in we can freely update it
                    GeometryMeasurements.CoordinateTransformGeometry(geometry, transform);
                }

                try
                {
                    using (var writer = new StringWriter())
                    {
                        using (var json1 = new JsonTextWriter(writer))
                        {
                            Serializer.Serialize(json1, geometry);
                            json = writer.ToString();
                        }
                    }
                }
                catch (Exception e)
                {
                    // Fallback: rebuilds the geometry with GeoJSON.Net types and serializes that
                    // instead.
                    _logger.Warn("Failed to write geo json value", e);

                    using (var stringWriter = new StringWriter())
                    {
                        using (var writer = new JsonTextWriter(stringWriter))
                        {
                            switch (geometry)
                            {
                                case NetTopologySuite.Geometries.LineString lineString:
                                    var str = new GeoJSON.Net.Geometry.LineString(lineString.Coordinates.Select(ToGeoJsonCoordinate));
                                    Serializer.Serialize(writer, str);
                                    json = stringWriter.ToString();
                                    break;
                                case NetTopologySuite.Geometries.Point point:
                                    GeoJSON.Net.Geometry.Point point1 = new GeoJSON.Net.Geometry.Point(ToGeoJsonCoordinate(point.Coordinate));
                                    Serializer.Serialize(writer, point1);
                                    json = stringWriter.ToString();
                                    break;
                                case NetTopologySuite.Geometries.Polygon polygon:
                                    // Only the shell ring is written in this path, so interior
                                    // rings are not carried.
                                    var polygon1 = new GeoJSON.Net.Geometry.Polygon(new[] {new GeoJSON.Net.Geometry.LineString(polygon.Shell.Coordinates.Select(ToGeoJsonCoordinate))});
                                    Serializer.Serialize(writer, polygon1);
                                    json = stringWriter.ToString();
                                    break;
                                // Any other geometry type fails the import with ImportException
                                // wrapping the original serialization error.
                                default: throw new ImportException("The geometry could not be imported", e);
                            }
                        }
                    }
                }

                GeographicBoundingBox bounds;
                // NetTopologySuite returns a Point envelope for a single location, a two-point
                // LineString when the extent is flat along one axis, and otherwise a rectangle
                // Polygon starting at its minimum corner.
                switch (geometry.Envelope)
                {
                    case NetTopologySuite.Geometries.Point point:
                        bounds = new GeographicBoundingBox(point.Y, point.X, point.Y, point.X);
                        break;
                    case NetTopologySuite.Geometries.LineString lineString:
                        {
                            NetTopologySuite.Geometries.Coordinate? first = lineString.Coordinates[0];
                            NetTopologySuite.Geometries.Coordinate? second = lineString.Coordinates[1];

                            // Min and max are taken explicitly, since the two endpoints are not
                            // guaranteed to be in ascending order.
                            bounds = new GeographicBoundingBox(Math.Min(first.Y, second.Y), Math.Min(first.X, second.X), Math.Max(first.Y, second.Y), Math.Max(first.X, second.X));
                            break;
                        }
                    case NetTopologySuite.Geometries.Polygon polygon:
                        {
                            NetTopologySuite.Geometries.Coordinate? min = polygon.Coordinates[0];
                            // Index 2 of the rectangle ring is the corner opposite index 0; a ring
                            // (0,0),(0,5),(4,5),(4,0),(0,0) gives bounds from Y 0, X 0 to Y 5, X
                            // 4.
                            NetTopologySuite.Geometries.Coordinate? max = polygon.Coordinates[2];

                            bounds = new GeographicBoundingBox(min.Y, min.X, max.Y, max.X);
                            break;
                        }
                    default:
                        // Any other envelope shape gets a zero-sized box at 0,0.
                        bounds = new GeographicBoundingBox(0, 0, 0, 0);
                        break;
                }

                // Parts split from a multi geometry are typed MultiGeometry instead of the
                // source's kind.
                var importableGeometry = new ImportableGeometry(isMultiGeometry ? GeoSpatialValueTypes.MultiGeometry : geometryValueType, json, bounds);
                return Task.FromResult(importableGeometry);
            }

            /// <summary>
            /// GeoJSON.Net's Position takes latitude first, so Y comes before X.
            /// </summary>
            private static Position ToGeoJsonCoordinate(NetTopologySuite.Geometries.Coordinate c) { return new Position(c.Y, c.X, c.Z); }

            private int GetOrdinal(string name) { return _source.GetOrdinal(name); }
        }

        /// <summary>
        /// Enumerates rows by advancing one reader and yielding a record object for each row.
        /// </summary>
        private class RowEnumerator : IAsyncEnumerable<IParsedFieldImportableRecord>
        {
            private readonly ILogger _logger;
            private readonly ShapeFileImportableSource _source;

            public RowEnumerator(ShapeFileImportableSource source, ILogger logger)
            {
                _source = source;
                _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            }

            /// <summary>
            /// The reader is opened when enumeration starts, which may raise the coordinate-system
            /// prompt, and is disposed when the enumerator is disposed.
            /// </summary>
            public async IAsyncEnumerator<IParsedFieldImportableRecord> GetAsyncEnumerator(CancellationToken cancellationToken = default)
            {
                using ShapefileDataReader? reader = await _source.OpenForRead().ConfigureAwait(false);

                int rowCount = reader.RecordCount;

                if (rowCount == 0)
                    yield break;

                int retryCount = 0;
                // A false result from Read is retried up to three times, four attempts in all;
                // retryCount counts the retries spent on the current row.
                AsyncRetryPolicy<bool>? policy = Policy.HandleResult<bool>(success => !success).RetryAsync(3, (_, _) => { retryCount++; });

                int readCount = 0;

                // The loop stops at RecordCount even if more rows could be read, or when Read is
                // still false after its retries; the cancellation token only reaches Task.Run.
                while (readCount < rowCount && await policy.ExecuteAsync(() => Task.Run(() => reader.Read(), cancellationToken)))
                {
                    if (retryCount > 0)
                        _logger.Info($"Shape record required {retryCount} attempts");

                    // Row numbers are 1-based, so the first record is row 1.
                    var record = new ShapeFileImportableRecord(_source, reader, readCount + 1, _logger);
                    yield return record;

                    // Reset after each yielded row, so a nonzero count after the loop means the
                    // last read failed all attempts.
                    retryCount = 0;
                    readCount++;
                }

                // With RecordCount 10 and a seventh read that fails all four attempts, readCount
                // is 6 and the message names record 7.
                if (retryCount > 0)
                    throw new ImportException($"Shape read unsuccessful on record number {readCount + 1}");
            }
        }
    }
}
