/*
 * Imports a GeoJSON document as one source per geometry type, and detects GeoJSON in generic JSON
 * files. Create loads the whole document into memory, groups its features by geometry type and
 * wraps each group in a FeatureSource. Each FeatureSource derives its fields from all of its
 * features and hands out FeatureRecords. A FeatureRecord converts a property to text on each
 * request and then parses it into the requested type. LooksLikeGeoJson is independent of Create:
 * it reads only as far as the top-level "type" property and rewinds a seekable stream.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DorneBex.Core.IO;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using LorroMex.Logging;
using NetTopologySuite.Features;
using NetTopologySuite.Geometries;
using NetTopologySuite.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Tells GeoJSON content apart from other JSON, for files whose extension is plain .json, and
    /// imports it: as KML placemarks are, its features are one source per geometry type, their
    /// properties the fields (read with NetTopologySuite's GeoJSON reader; coordinates are WGS 84).
    /// </summary>
    public partial class GeoJsonImportableSourceProvider : IImportableSourceProvider
    {
        /// <summary>
        /// Fixed at creation. Features without a geometry get their own source, with a null
        /// geometry type.
        /// </summary>
        private readonly IReadOnlyList<FeatureSource> _sources;

        private GeoJsonImportableSourceProvider(FilePath filePath, IReadOnlyList<FeatureSource> sources)
        {
            Name = filePath.Name;
            _sources = sources;
        }

        public string Name { get; }

        /// <summary>
        /// GetSource looks sources up by the same Descriptor.Name, so these are exactly the names
        /// it accepts. With duplicate names, the first source wins.
        /// </summary>
        public IReadOnlyList<string> Sources => _sources.Select(s => s.Descriptor.Name).ToList();

        public ImportOptions Options => ImportOptions.Default;

        /// <summary>
        /// The throw is evaluated while the argument is built, so an unknown name throws directly
        /// from GetSource instead of returning a faulted task.
        /// </summary>
        public Task<IImportableSource> GetSource(string name) =>
            Task.FromResult<IImportableSource>(_sources.FirstOrDefault(s => s.Descriptor.Name == name) ?? throw new ArgumentException("The source is not recognized"));

        /// <summary>
        /// A FeatureCollection, a single Feature or a bare geometry; features without a geometry
        /// make a source of their own, with no geometry field.
        /// </summary>
        public static Task<GeoJsonImportableSourceProvider> Create(FilePath filePath, ILogger logger) => Task.Run(() =>
        {
            // Because this runs inside Task.Run, a missing file surfaces as a faulted task.
            if (!filePath.Exists) throw new FileNotFoundException("The GeoJSON file does not seem to exist", filePath.FullPath);

            // JObject.Load needs a top-level object, so a document whose root is an array or a
            // scalar fails here.
            using var reader = new JsonTextReader(File.OpenText(filePath.FullPath));
            var json = JObject.Load(reader);
            var serializer = GeoJsonSerializer.Create();
            // A missing "type" casts to null and falls to the default branch, as does any other
            // value: the whole object is then read as a bare geometry with an empty attributes
            // table.
            IEnumerable<IFeature> features = (string)json["type"] switch
            {
                "FeatureCollection" => json.ToObject<FeatureCollection>(serializer)!,
                "Feature" => new[] { json.ToObject<Feature>(serializer)! },
                _ => new[] { new Feature(json.ToObject<Geometry>(serializer), new AttributesTable()) }
            };

            // Null keys collect features without geometry. GroupBy keeps the order in which each
            // key first appears, so two Points followed by a MultiPoint give a Point source, then
            // a MultiGeometry source.
            var sources = features
                .GroupBy(f => f.Geometry is null || f.Geometry.IsEmpty ? (GeoSpatialValueTypes?)null : GetValueType(f.Geometry))
                .Select(g => new FeatureSource(filePath, g.Key, g.ToList(), logger))
                .ToList();
            return new GeoJsonImportableSourceProvider(filePath, sources);
        });

        /// <summary>Multi-part geometries and collections import as multi geometries, each part a value.</summary>
        private static GeoSpatialValueTypes GetValueType(Geometry geometry) => geometry switch
        {
            Point => GeoSpatialValueTypes.Point,
            LineString => GeoSpatialValueTypes.Line,
            Polygon => GeoSpatialValueTypes.Polygon,
            _ => GeoSpatialValueTypes.MultiGeometry
        };

        private sealed class FeatureSource : ImportableSource
        {
            /// <summary>
            /// Null for the source of features without geometry, which then has no geometry field.
            /// </summary>
            private readonly GeoSpatialValueTypes? _geometryType;
            private readonly IReadOnlyList<IFeature> _features;
            private readonly StyleMetaData _style;

            public FeatureSource(FilePath filePath, GeoSpatialValueTypes? geometryType, IReadOnlyList<IFeature> features, ILogger logger) : base(logger)
            {
                _geometryType = geometryType;
                _features = features;
                // Geometry sources use the default icon for their type, the others use the
                // placemark icon. The colour is chosen at random once per source.
                _style = new StyleMetaData(geometryType is { } type ? ReservedTraitData.GetDefaultGeometryIcon(type) : (int)AppIcon.Placemark,
                    SelectableIconsAndColors.GetRandomColor().HexColor);
                var name = geometryType?.ToString() ?? "Feature";
                // For roads.geojson, the Line group gets roads_Line and the group without geometry
                // gets roads_Feature.
                Descriptor = new ImportableSourceDescriptor($"{filePath.NameWithoutExtension}_{name}", name, "Imported from " + filePath.Name);
            }

            public override ImportableSourceDescriptor Descriptor { get; }

            /// <summary>
            /// The spatial reference cannot be changed for these sources.
            /// </summary>
            public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.Fixed;

            /// <summary>
            /// Every property name of the features, typed by their JSON values (text when they differ),
            /// then the geometry.
            /// </summary>
            public override Task<IReadOnlyList<ImportableField>> GetFields()
            {
                // Field names are the union of all features' property names, in order of first
                // appearance. Each name's type comes from the non-null values of that name across
                // every feature, so the cost grows with names times features.
                var fields = _features.SelectMany(f => f.Attributes?.GetNames() ?? Array.Empty<string>()).Distinct()
                    .Select(name => new ImportableField(name, name, GetDataType(_features.Select(f => f.Attributes?.GetOptionalValue(name)).Where(v => v != null).ToList())))
                    .ToList();
                // The geometry field always comes after the property fields.
                if (_geometryType.HasValue)
                    fields.Add(ImportableField.ForGeometry(_geometryType.Value));
                return Task.FromResult<IReadOnlyList<ImportableField>>(fields);
            }

            /// <summary>
            /// The order of the tests matters. For example, [true] gives Bool, [1, 2] gives Number,
            /// [1, 2.5] gives Decimal, [1, "a"] gives String, and no values gives String.
            /// </summary>
            private static DataType GetDataType(IReadOnlyList<object> values) =>
                values.Count == 0 ? DataType.String
                : values.All(v => v is bool) ? DataType.Bool
                : values.All(v => v is long or int) ? DataType.Number
                : values.All(v => v is long or int or double or decimal) ? DataType.Decimal
                : DataType.String;

            public override Task<IReadOnlyDictionary<string, object>> GetMetadata() =>
                Task.FromResult<IReadOnlyDictionary<string, object>>(ImmutableDictionary<string, object>.Empty);

            /// <summary>A feature is named by its "name" property, else by the source and its number.</summary>
            public override IAsyncEnumerable<IImportableRecord> GetRecords() =>
                _features.Select((f, i) => new FeatureRecord(this, f,
                        f.Attributes?.GetNames().FirstOrDefault(ImportableField.NameField.MatchesName) is { } name && f.Attributes[name] is { } value
                            ? Convert.ToString(value) : $"{Descriptor.Name} {i + 1}", i + 1))
                    .Cast<IImportableRecord>()
                    .ToAsyncEnumerable();

            /// <summary>
            /// The same list backs GetRecords, so the count always matches the records.
            /// </summary>
            public override Task<int> GetRecordCount() => Task.FromResult(_features.Count);

            public override Task<StyleMetaData> GetStyle() => Task.FromResult(_style);

            /// <summary>
            /// Null means the source has no validation error.
            /// </summary>
            public override Task<ImportableSourceValidationError> ValidateSource() => Task.FromResult<ImportableSourceValidationError>(null);
        }

        private sealed class FeatureRecord(FeatureSource source, IFeature feature, string name, int number) : ParsedFieldImportableRecord
        {
            /// <summary>
            /// Has the same shape as the ParsedFieldValue.TryParse methods, so those methods can be
            /// passed as Parse's parse argument.
            /// </summary>
            private delegate bool TryParse<T>(string value, out ParsedFieldValue<T>? parsed);

            /// <summary>
            /// The record id is the source id plus the one-based position, for example
            /// roads_Line_3.
            /// </summary>
            public override ImportableRecordDescriptor Descriptor { get; } = new($"{source.Descriptor.Id}_{number}", name, null, source.Descriptor);

            /// <summary>
            /// A missing attributes table, a missing property or a null value gives null. Any other
            /// value is turned into text, which the typed readers then parse.
            /// </summary>
            private string? GetFieldValue(string field) => feature.Attributes?.GetOptionalValue(field) is { } value ? Convert.ToString(value) : null;

            /// <summary>An empty or missing value gives none; one that does not read as the type throws.</summary>
            private IAsyncEnumerable<ParsedFieldValue<T>> Parse<T>(string field, TryParse<T> parse, string type)
            {
                // Empty or missing text gives no values. Text that fails to parse throws
                // ImportException at once, when Parse is called, rather than during enumeration.
                var value = GetFieldValue(field);
                if (string.IsNullOrEmpty(value))
                    return Array.Empty<ParsedFieldValue<T>>().ToAsyncEnumerable();
                if (!parse(value, out var parsed))
                    throw new ImportException($"The value was not a {type}");
                return new[] { parsed! }.ToAsyncEnumerable();
            }

            /// <summary>
            /// Always yields exactly one value, whose Value is null when the property is missing.
            /// The same text serves as both the value and its source text.
            /// </summary>
            public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string field) =>
                new[] { new ParsedFieldValue<string>(GetFieldValue(field), GetFieldValue(field)) }.ToAsyncEnumerable();

            public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string field) => Parse<long>(field, ParsedFieldValue.TryParseNumber, "number");

            public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string field) => Parse<double>(field, ParsedFieldValue.TryParseDecimal, "decimal");

            public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string field) => Parse<DateTime>(field, ParsedFieldValue.TryParseDateTime, "date/time");

            /// <summary>
            /// When there is no value, FirstOrDefaultAsync returns null.
            /// </summary>
            public override Task<ParsedFieldValue<bool>> GetBoolean(string field) =>
                Parse<bool>(field, ParsedFieldValue.TryParseBool, "boolean").FirstOrDefaultAsync().AsTask();

            /// <summary>The feature's geometry as GeoJSON text with its bounds; each part of a multi geometry on its own.</summary>
            public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string field)
            {
                var geometry = feature.Geometry;
                // A feature without geometry gives no values, even when the field is requested.
                if (geometry is null || geometry.IsEmpty)
                    return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
                // A GeometryCollection, which in NetTopologySuite includes MultiPoint,
                // MultiLineString and MultiPolygon, is split into its parts. A MultiPoint of three
                // points gives three Point values; a nested collection stays whole as
                // MultiGeometry.
                var parts = geometry is GeometryCollection collection ? collection.Geometries : new[] { geometry };
                return parts.Select(g => new ImportableGeometry(GetValueType(g), g.ToGeoJson(),
                        new GeographicBoundingBox(g.EnvelopeInternal.MinY, g.EnvelopeInternal.MinX, g.EnvelopeInternal.MaxY, g.EnvelopeInternal.MaxX)))
                    .ToAsyncEnumerable();
            }

            /// <summary>
            /// Records carry no style of their own.
            /// </summary>
            public override Task<StyleMetaData> GetStyle() => Task.FromResult<StyleMetaData>(null);
        }

        /// <summary>
        /// The "type" values a GeoJSON document may have at its top level.
        /// </summary>
        private static readonly HashSet<string> GeoJsonTypes = new(StringComparer.Ordinal)
        {
            "FeatureCollection", "Feature", "Point", "MultiPoint", "LineString", "MultiLineString",
            "Polygon", "MultiPolygon", "GeometryCollection"
        };

        /// <summary>
        /// A missing or unreadable file does not look like GeoJSON.
        /// </summary>
        public static bool LooksLikeGeoJson(FilePath filePath)
        {
            // A missing file returns false without opening anything.
            if (!filePath.Exists)
                return false;

            using var stream = File.OpenRead(filePath.FullPath);
            return LooksLikeGeoJson(stream);
        }

        /// <summary>
        /// True when the content is a JSON object whose top-level "type" is a GeoJSON type. The
        /// position of a seekable stream is put back, so the stream can still be imported.
        /// </summary>
        public static bool LooksLikeGeoJson(Stream stream)
        {
            // A non-seekable stream cannot be rewound, and it stays consumed after this check.
            var start = stream.CanSeek ? stream.Position : 0;
            try
            {
                // leaveOpen keeps the caller's stream open. StreamReader buffers ahead, which
                // moves the stream position past what was parsed; that is why the position is
                // restored in finally.
                using var reader = new JsonTextReader(new StreamReader(stream, Encoding.UTF8, true, 1024, leaveOpen: true));
                // A root that is an array or a scalar is rejected at once.
                if (!reader.Read() || reader.TokenType != JsonToken.StartObject)
                    return false;

                // Scans only top-level property names, and stops at the closing brace, which gives
                // false.
                while (reader.Read() && reader.TokenType == JsonToken.PropertyName)
                {
                    // The first "type" decides the result; a non-string value gives false, and
                    // later properties are never read.
                    if ((string)reader.Value! == "type")
                        return reader.Read() && reader.TokenType == JsonToken.String && GeoJsonTypes.Contains((string)reader.Value!);

                    // Read moves to the property's value and Skip jumps over it if it is an object
                    // or an array. This keeps nested keys such as a geometry's "type" from
                    // counting. In {"features":[...],"type":"FeatureCollection"}, the array is
                    // skipped and the result is true.
                    reader.Read();
                    reader.Skip();
                }

                return false;
            }
            catch (JsonException)
            {
                // Malformed JSON counts as not GeoJSON instead of throwing.
                return false;
            }
            finally
            {
                // The rewind also runs on the early returns and on the caught exception.
                if (stream.CanSeek)
                    stream.Position = start;
            }
        }
    }
}
