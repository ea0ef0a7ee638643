/*
 * Turns one KML record set (a group of placemarks with an optional schema and a shared style tree)
 * into an importable source. The import pipeline reads the source's fields, style, count and
 * records, and each record then reads its field values and geometry. The field list is built once
 * in the background from the schema, the placemarks' untyped extended data and the set's geometry
 * type. Each placemark is wrapped in a record that looks up values by field name and turns KML
 * points, lines, polygons, tracks and multi-geometries into GeoJSON with a bounding box. Problems
 * that can be repaired raise warnings on the source rather than failing the import.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GeoJSON.Net.Geometry;
using GARRINIX.Positioning;
using Newtonsoft.Json;
using Nito.AsyncEx;
using SharpKml.Base;
using SharpKml.Dom;
using SharpKml.Dom.GX;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.MetaData;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;
using Galsanex.ViewModel.Map;
using LineString = SharpKml.Dom.LineString;
using Point = SharpKml.Dom.Point;
using Polygon = SharpKml.Dom.Polygon;

namespace Galsanex.Data.Import
{
    /// <summary>
    /// Wraps a record set and serves placemark records from it; spatial reference is reported as
    /// fixed, and validation always passes.
    /// </summary>
    public class KmlPlacemarksImportableSource : ImportableSource
    {
        /// <summary>
        /// Built on first await and then shared by every later call to GetFields, so the placemark
        /// scan runs once.
        /// </summary>
        private readonly AsyncLazy<IReadOnlyList<ImportableField>> _fields;
        private readonly KmlImportableSourceProvider.RecordSet _recordSet;
        private readonly Schema _schema;
        /// <summary>
        /// Computed on first GetStyle and reused, so the random fallback colour stays the same for
        /// the life of this source.
        /// </summary>
        private readonly Lazy<StyleMetaData> _style;
        private readonly KmlImportableSourceProvider.KmlStyleTree _styles;

        internal KmlPlacemarksImportableSource(KmlImportableSourceProvider.RecordSet recordSet, Schema schema, KmlImportableSourceProvider.KmlStyleTree styles, LorroMex.Logging.ILogger logger) : base(logger)
        {
            _recordSet = recordSet ?? throw new ArgumentNullException(nameof(recordSet));
            _schema = schema;
            _styles = styles;
            // Task.Run moves the scan over all placemarks' extended data off the calling thread.
            _fields = new AsyncLazy<IReadOnlyList<ImportableField>>(() => Task.Run(FindFields));
            // Starts from the style tree's entry for the whole set, or from a random colour at
            // width 4 with the same stroke; the icon is then replaced based on geometry.
            _style = new Lazy<StyleMetaData>(() =>
            {
                var style = styles?.GetStyleMetaData(recordSet, recordSet.GeometryType);

                if (style is null)
                {
                    var color = SelectableIconsAndColors.GetRandomColor().HexColor;
                    style = new StyleMetaData(4, color)
                    {
                        Stroke = color
                    };
                }

                // Only the first placemark is checked: if it holds a Track, the route icon is used
                // whatever the set's declared geometry type.
                if (recordSet.Placemarks.FirstOrDefault()?.Geometry is Track)
                {
                    style = style with {Icon = (int) AppIcon.RouteColor};
                }
                else if (recordSet.GeometryType.HasValue)
                {
                    // An unmatched geometry type falls back to the placemark icon, the same as
                    // LocationOnly; with no geometry type the style keeps its icon.
                    style = style with
                    {
                        Icon = recordSet.GeometryType switch
                        {
                            GeoSpatialValueTypes.LocationOnly => (int) AppIcon.Placemark,
                            GeoSpatialValueTypes.Point => (int) AppIcon.Location,
                            GeoSpatialValueTypes.Line => (int) AppIcon.Line,
                            GeoSpatialValueTypes.Polygon => (int) AppIcon.Polygon,
                            GeoSpatialValueTypes.MultiGeometry => (int) AppIcon.MultiGeometry,
                            _ => (int) AppIcon.Placemark
                        }
                    };
                }

                return style;
            });

            // The description text is fixed to the form "Imported from " followed by the record
            // set's source.
            Descriptor = new ImportableSourceDescriptor(recordSet.Id, recordSet.Name, "Imported from " + recordSet.Source);
        }

        public override ImportableSourceDescriptor Descriptor { get; }
        public override SpatialReferenceConfigurability SpatialReferenceConfigurability => SpatialReferenceConfigurability.Fixed;

        public override async Task<IReadOnlyList<ImportableField>> GetFields()
        {
            return await _fields;
        }

        public override Task<IReadOnlyDictionary<string, object>> GetMetadata()
        {
            return Task.FromResult<IReadOnlyDictionary<string, object>>(ImmutableDictionary<string, object>.Empty);
        }

        /// <summary>
        /// A new record wrapper is built for each placemark each time the stream is enumerated;
        /// records appear in placemark order.
        /// </summary>
        public override IAsyncEnumerable<IImportableRecord> GetRecords()
        {
            return _recordSet.Placemarks
                .Select(p => new PlacemarkImportableRecord(this, p, _recordSet, _styles))
                .Cast<IImportableRecord>()
                .ToAsyncEnumerable();
        }

        public override Task<int> GetRecordCount()
        {
            return Task.FromResult(_recordSet.Placemarks.Count);
        }

        public override Task<StyleMetaData> GetStyle()
        {
            return Task.FromResult(_style.Value);
        }

        public override Task<ImportableSourceValidationError> ValidateSource()
        {
            return Task.FromResult<ImportableSourceValidationError>(null);
        }

        /// <summary>
        /// Schema fields are listed first, then untyped extended-data fields, then a geometry field
        /// when the set declares a geometry type.
        /// </summary>
        private IReadOnlyList<ImportableField> FindFields()
        {
            List<ImportableField> fields;

            // When a schema exists, the generic Id field is left out of the base list; schema
            // columns that reuse any reserved name are skipped as well.
            if (_schema != null)
            {
                fields = new List<ImportableField>
                {
                    ImportableField.NameField,
                    ImportableField.DescriptionField,
                    ImportableRelationshipField.FolderRelationshipField
                };

                // Each schema column gets a reserved name of the schema id or name, an underscore
                // and the column name; for example, schema "Trees" with column "height" gives
                // "Trees_height", typed from the column. Entries whose display name or reserved
                // name end up empty are dropped.
                fields.AddRange(_schema.Fields
                    .Where(f => !ImportableField.MatchesAnyName(f.Name, ImportableField.NameField,
                        ImportableField.IdField,
                        ImportableField.DescriptionField,
                        ImportableRelationshipField.FolderRelationshipField))
                    .Select(f => new ImportableField(GetDisplayName(f), _schema.GetIdOrName() + "_" + f.Name,
                        f.GetDataType()))
                    .Where(f => !string.IsNullOrEmpty(f.Name) && !string.IsNullOrEmpty(f.ReservedName)));
            }
            else
            {
                fields = new List<ImportableField>
                {
                    ImportableField.NameField,
                    ImportableField.IdField,
                    ImportableField.DescriptionField,
                    ImportableRelationshipField.FolderRelationshipField
                };
            }

            // Fields are treated as equal by name alone, ignoring case, so "Owner" and "owner" on
            // different placemarks give one field, and the first one seen keeps its display name.
            var comparison = EqualityComparer.Create<(string Field, string DisplayName)>((a, b) => string.Equals(a.Field, b.Field, StringComparison.OrdinalIgnoreCase));
            // Collects every Data entry name across all placemarks, with HTML stripped, and drops
            // empty names and those matching a reserved or generated field.
            var schemaLessFields = _recordSet.Placemarks.SelectMany(p =>
                    p.ExtendedData?.Data?.Select(d => (Field: d.Name.StripHtml(), DisplayName: d.DisplayName.StripHtml())) ??
                    Array.Empty<(string Field, string DisplayName)>())
                .Where(f => !string.IsNullOrEmpty(f.Field))
                .Where(f => !ImportableField.MatchesAnyName(f.Field, 
                    ImportableField.NameField,
                    ImportableField.IdField,
                    ImportableField.DescriptionField,
                    ImportableRelationshipField.FolderRelationshipField,
                    ImportableField.GeneratedId,
                    ImportableField.GeneratedName))
                .Distinct(comparison);
            // Untyped fields are always strings, with reserved name "Schemaless_" followed by the
            // name; for example, "owner" gives "Schemaless_owner". The display name falls back to
            // the raw name when empty.
            fields.AddRange(schemaLessFields
                .Select(ef => new ImportableField(!string.IsNullOrEmpty(ef.DisplayName) ? ef.DisplayName : ef.Field,
                    "Schemaless_" + ef.Field, DataType.String)));

            if (_recordSet.GeometryType.HasValue)
            {
                fields.Add(ImportableField.ForGeometry(_recordSet.GeometryType.Value));
            }

            return fields;
        }

        /// <summary>
        /// Uses the schema column's display name with HTML stripped; if that is missing or strips
        /// to empty, the stripped column name is used instead.
        /// </summary>
        internal static string GetDisplayName(SimpleField simpleField)
        {
            string displayName = null;

            if (!string.IsNullOrEmpty(simpleField.DisplayName))
            {
                displayName = simpleField.DisplayName.StripHtml();
            }

            if (string.IsNullOrEmpty(displayName))
            {
                displayName = simpleField.Name.StripHtml();
            }

            return displayName;
        }

        /// <summary>
        /// Reads one placemark. Field values come from fixed properties first, then schema data,
        /// then untyped data; the geometry is converted each time it is requested.
        /// </summary>
        private sealed class PlacemarkImportableRecord : ParsedFieldImportableRecord
        {
            private readonly IReadOnlyCollection<SharpKml.Dom.Data> _data;
            /// <summary>
            /// Geometry kind from the placemark; when absent, GetGeometry yields nothing, and the
            /// style lookup gets no type.
            /// </summary>
            private readonly (GeoSpatialValueTypes Type, bool RequiresTransform)? _geometryInfo;
            private readonly KmlImportableSourceProvider.RecordSet _parent;
            private readonly Placemark _placemark;
            private readonly IEnumerable<SimpleData> _simpleData;
            private readonly KmlPlacemarksImportableSource _source;
            private readonly KmlImportableSourceProvider.KmlStyleTree _styles;

            /// <summary>
            /// Unlike the source's lazy style, which allows a null style tree, a record throws
            /// ArgumentNullException when styles is null.
            /// </summary>
            public PlacemarkImportableRecord(KmlPlacemarksImportableSource source, Placemark placemark,
                KmlImportableSourceProvider.RecordSet parent, KmlImportableSourceProvider.KmlStyleTree styles)
            {
                _source = source;
                _placemark = placemark ?? throw new ArgumentNullException(nameof(placemark));
                _parent = parent ?? throw new ArgumentNullException(nameof(parent));
                _styles = styles ?? throw new ArgumentNullException(nameof(styles));
                // SimpleData from every SchemaData block is flattened into one sequence, so a name
                // is matched across all schemas on the placemark.
                _simpleData = placemark.ExtendedData?.SchemaData?.SelectMany(sd => sd.SimpleData) ??
                              Array.Empty<SimpleData>();
                _data = placemark.ExtendedData?.Data ?? Array.Empty<SharpKml.Dom.Data>();
                _geometryInfo = placemark.Geometry.GetGeometryDetails();

                // Id, name and timestamp are read from the placemark here, so GetFieldValue and
                // GetDateTime return these captured values.
                Descriptor = new ImportableRecordDescriptor(placemark.GetId(), placemark.GetName(),
                    placemark.GetTimestamp(),
                    source.Descriptor);
            }

            public override ImportableRecordDescriptor Descriptor { get; }

            /// <summary>
            /// Returns exactly one value, which may be null, with the same text as parsed and raw
            /// value.
            /// </summary>
            public override IAsyncEnumerable<ParsedFieldValue<string>> GetString(string name)
            {
                var value = GetFieldValue(name);
                return new[] {new ParsedFieldValue<string>(value, value)}.ToAsyncEnumerable();
            }

            /// <summary>
            /// An empty or missing value gives an empty stream; non-integer text throws
            /// ImportException, which includes decimals such as "3.5".
            /// </summary>
            public override IAsyncEnumerable<ParsedFieldValue<long>> GetNumber(string name)
            {
                var value = GetFieldValue(name);

                if (string.IsNullOrEmpty(value))
                    return Array.Empty<ParsedFieldValue<long>>().ToAsyncEnumerable();

                if (!long.TryParse(value, out var number))
                    throw new ImportException("The value was not a number");

                return new[] {new ParsedFieldValue<long>(number, value)}.ToAsyncEnumerable();
            }

            public override IAsyncEnumerable<ParsedFieldValue<double>> GetDecimal(string name)
            {
                var value = GetFieldValue(name);

                if (string.IsNullOrEmpty(value))
                    return Array.Empty<ParsedFieldValue<double>>().ToAsyncEnumerable();

                // Uses invariant culture with thousands separators allowed, so "1,234.5" parses to
                // 1234.5 whatever the device locale.
                if (!double.TryParse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var number))
                    throw new ImportException("The value was not a decimal");

                return new[] {new ParsedFieldValue<double>(number, value)}.ToAsyncEnumerable();
            }

            /// <summary>
            /// Missing text gives a null result rather than false; text that the shared bool parser
            /// rejects throws.
            /// </summary>
            public override Task<ParsedFieldValue<bool>> GetBoolean(string name)
            {
                var value = GetFieldValue(name);

                if (string.IsNullOrEmpty(value))
                    return Task.FromResult<ParsedFieldValue<bool>>(null);

                if (!ParsedFieldValue.TryParseBool(value, out var parsedValue))
                    throw new ImportException("The value was not a boolean");

                return Task.FromResult(parsedValue);
            }

            public override IAsyncEnumerable<ParsedFieldValue<DateTime>> GetDateTime(string name)
            {
                // The timestamp field is served from the placemark's own timestamp with no raw
                // text, not from extended data.
                if (ImportableField.TimestampField.Name.EqualsIgnoreCase(name))
                {
                    if (Descriptor.TimeStamp.HasValue)
                    {
                        return new[] {new ParsedFieldValue<DateTime>(Descriptor.TimeStamp.Value, null)}.ToAsyncEnumerable();
                    }
                    else
                    {
                        return Array.Empty<ParsedFieldValue<DateTime>>().ToAsyncEnumerable();
                    }
                }

                var value = GetFieldValue(name);

                if (string.IsNullOrEmpty(value))
                    return Array.Empty<ParsedFieldValue<DateTime>>().ToAsyncEnumerable();

                // Uses current-culture parsing, unlike GetDecimal; text that does not parse throws
                // ImportException.
                if (!DateTime.TryParse(value, out var datetime))
                    throw new ImportException("The value was not a date/time");

                return new[] {new ParsedFieldValue<DateTime>(datetime, value)}.ToAsyncEnumerable();
            }

            /// <summary>
            /// The field name is not used: each placemark has one geometry, returned whatever field
            /// asks for it.
            /// </summary>
            public override IAsyncEnumerable<ImportableGeometry> GetGeometry(string name)
            {
                if (!_geometryInfo.HasValue)
                {
                    return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();
                }


                if (_placemark.Geometry == null)
                    return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();

                ImportableGeometry geo;
                // A multi-geometry returns its own stream of parts, while the other kinds give a
                // single item, or none when the reader returns null.
                switch (_placemark.Geometry)
                {
                    case Track track:
                        geo = GetGeometryForTrack(track);
                        break;
                    case LineString lineString:
                        geo = GetGeometryForLineString(lineString);
                        break;
                    case MultipleGeometry multipleGeometry:
                        return GetGeometryFromMultipleGeometry(multipleGeometry);
                    case Point point:
                        geo = GetGeometryForPoint(point);
                        break;
                    case Polygon polygon:
                        geo = GetGeometryForPolygon(polygon);
                        break;
                    default:
                        // At the top level an unknown geometry type stops the import; inside a
                        // multi-geometry the same case only warns and is skipped.
                        throw new ImportException($"Unsupported geometry detected. {_placemark.Geometry?.GetType()} is not supported");
                }

                if (geo is null)
                    return Array.Empty<ImportableGeometry>().ToAsyncEnumerable();

                return new[] {geo}.ToAsyncEnumerable();
            }

            public override Task<StyleMetaData> GetStyle()
            {
                // Resolves the style per placemark, using the parent set and geometry kind so the
                // style tree can fall back from placemark to set.
                return Task.FromResult(_styles.GetStyleMetaData(_placemark, _parent, _geometryInfo?.Type));
            }

            /// <summary>
            /// Flattens all given coordinate collections and takes the min and max of latitude and
            /// longitude over the whole lot.
            /// </summary>
            private static GeographicBoundingBox GetBoundingBox(params CoordinateCollection[] points)
            {
                var m = points.SelectMany(p => p).ToList();
                var maxLatitude = m.Max(m => m.Latitude);
                var minLatitude = m.Min(m => m.Latitude);
                var maxLongitude = m.Max(m => m.Longitude);
                var minLongitude = m.Min(m => m.Longitude);
                return new GeographicBoundingBox(minLatitude, minLongitude, maxLatitude, maxLongitude);
            }

            /// <summary>
            /// Altitude is passed through as read, and the bounding box has zero size at the point
            /// itself.
            /// </summary>
            private static ImportableGeometry GetGeometryForPoint(Point point)
            {
                var position = new Position(point.Coordinate.Latitude, point.Coordinate.Longitude,
                    point.Coordinate.Altitude);
                var geo = new GeoJSON.Net.Geometry.Point(position);
                var geoJson = JsonConvert.SerializeObject(geo);
                return new ImportableGeometry(GeoSpatialValueTypes.Point, geoJson,
                    new GeographicBoundingBox(position.Latitude,
                        position.Longitude,
                        position.Latitude,
                        position.Longitude));
            }

            /// <summary>
            /// Fixed fields are checked first with case-insensitive names: name and id come from
            /// the placemark, and the folder field is the id of the record set's parent.
            /// </summary>
            private string GetFieldValue(string name)
            {
                if (ImportableField.NameField.Name.EqualsIgnoreCase(name))
                {
                    return Descriptor.Name;
                }
                else if (ImportableField.IdField.Name.EqualsIgnoreCase(name))
                {
                    return _placemark.Id;
                }
                else if (ImportableRelationshipField.FolderRelationshipField.Name.EqualsIgnoreCase(name))
                {
                    return _parent?.Parent?.GetId();
                }
                else if (ImportableField.DescriptionField.Name.EqualsIgnoreCase(name))
                {
                    var description = _placemark.Description?.Text ?? string.Empty;
                    // The check is case-sensitive on "<html" and "<body"; matching text is
                    // stripped and a warning is raised each time the value is read.
                    if (description.Contains("<html") || description.Contains("<body"))
                    {
                        _source.Warn("The description contains html which will be stripped for final import");
                        return description.StripHtml();
                    }

                    return description;
                }

                // Schema data wins over untyped data only when its text is non-empty; otherwise
                // the untyped Data value of the same name is used, or null.
                var sd = _simpleData.FirstOrDefault(sd => name.EqualsIgnoreCase(sd.Name))?.Text;
                if (!string.IsNullOrEmpty(sd))
                {
                    return sd;
                }

                return _data.FirstOrDefault(d => name.EqualsIgnoreCase(d.Name))?.Value;
            }

            private ImportableGeometry GetGeometryForLineString(LineString lineString)
            {
                // With no coordinates, a warning is raised and null is returned, so the caller
                // yields no geometry.
                if (lineString?.Coordinates is null || lineString.Coordinates.Count == 0)
                {
                    _source.Warn("Line with no coordinates was ignored");
                    return null;
                }

                // A single-point line is made valid by adding its first point again; this appends
                // to the placemark's own coordinate collection, so later reads see two points.
                if (lineString.Coordinates.Count < 2)
                {
                    _source.Warn("Line with 1 coordinate fixed by duplicating first coordinate");
                    lineString.Coordinates.Add(lineString.Coordinates.First());
                }

                var geo = lineString.Coordinates.ToLineString();
                var geoJson = JsonConvert.SerializeObject(geo);
                var bb = GetBoundingBox(lineString.Coordinates);
                return new ImportableGeometry(GeoSpatialValueTypes.Line, geoJson, bb);
            }

            private ImportableGeometry GetGeometryForPolygon(Polygon polygon)
            {
                var lineStrings = new List<GeoJSON.Net.Geometry.LineString>();

                // A polygon with no outer ring coordinates yields no geometry and no warning.
                if (polygon.OuterBoundary?.LinearRing?.Coordinates == null)
                    return null;

                var lr = polygon.OuterBoundary.LinearRing;
                var ls = lr.Coordinates.ToLineString();
                if (ls is null)
                {
                    _source.Warn("The polygon outer boundary is not a valid geometry");
                    return null;
                }

                // Pads a short ring by repeating its first point until it has more than three; for
                // example, three points become four and the loop ends. A null coordinate list ends
                // the loop at once.
                while (ls.Coordinates?.Count <= 3)
                {
                    _source.Warn(
                        $"Polygon with starting point {ls.Coordinates[0].Latitude}, {ls.Coordinates[0].Longitude} did not have enough points to be considered valid");
                    var pointList = ls.Coordinates.ToList();
                    pointList.Add(pointList.First());
                    ls = new GeoJSON.Net.Geometry.LineString(pointList);
                }

                // An open ring is closed by appending its first point, so the ring ends where it
                // starts, as GeoJSON requires.
                if (!ls.IsClosed() && ls.Coordinates != null)
                {
                    _source.Warn(
                        $"Polygon with starting point {ls.Coordinates[0].Latitude}, {ls.Coordinates[0].Longitude} is not closed. The geometry has been modified to be a closed polygon");
                    ls = new GeoJSON.Net.Geometry.LineString(ls.Coordinates.Append(ls.Coordinates.First()));
                }

                lineStrings.Add(ls);

                // The box uses the original outer-ring coordinates, not the padded or closed ring;
                // added points repeat existing ones, so the extent is the same.
                var bb = GetBoundingBox(polygon.OuterBoundary.LinearRing.Coordinates);

                // Inner rings with three or fewer points are dropped with a warning rather than
                // padded; open ones are closed the same way as the outer ring.
                if (polygon.InnerBoundary != null)
                {
                    foreach (var ib in polygon.InnerBoundary)
                    {
                        var ibls = ib.LinearRing.Coordinates.ToLineString();
                        if (ibls?.Coordinates?.Count > 0)
                        {
                            if (ibls.Coordinates.Count <= 3)
                            {
                                _source.Warn(
                                    $"Polygon inner boundary with starting point {ibls.Coordinates[0].Latitude}, {ibls.Coordinates[0].Longitude} is not well formed and was ignored");
                            }
                            else
                            {
                                if (!ibls.IsClosed())
                                {
                                    _source.Warn(
                                        $"Polygon inner boundary with starting point {ibls.Coordinates[0].Latitude}, {ibls.Coordinates[0].Longitude} is not closed. The geometry has been modified to be a closed polygon");
                                    ibls = new GeoJSON.Net.Geometry.LineString(ibls.Coordinates.Append(ibls.Coordinates.First()));
                                }

                                lineStrings.Add(ibls);
                            }
                        }
                    }
                }

                // The outer ring is always first in the list, followed by the kept inner rings in
                // KML order.
                var geo = new GeoJSON.Net.Geometry.Polygon(lineStrings);
                var geoJson = JsonConvert.SerializeObject(geo);


                return new ImportableGeometry(GeoSpatialValueTypes.Polygon, geoJson, bb);
            }

            /// <summary>
            /// Turns a track into a line for display plus a serialized list of GNSS positions that
            /// keep per-point time and heading.
            /// </summary>
            private ImportableGeometry GetGeometryForTrack(Track track)
            {
                var points = track.Coordinates.ToList();
                var times = track.When.ToList();
                var angles = track.Angles.ToList();

                // The bounds start at values every valid coordinate passes, so the first point
                // sets both min and max.
                var positions = new GnssPosition[points.Count];
                var minLat = 180D;
                var minLong = 180D;
                var maxLat = -180D;
                var maxLong = -180D;
                for (var i = 0; i < points.Count; i++)
                {
                    var point = points[i];
                    // When there are fewer times or angles than points, missing times use the
                    // current local time and missing angles use a default Angle for heading.
                    var time = times.Count > i ? times[i] : DateTime.Now;
                    var angle = angles.Count > i ? angles[i] : new Angle();

                    // A missing altitude becomes NaN rather than zero.
                    var position = new GnssPosition(time, point.Latitude, point.Longitude, point.Altitude.GetValueOrDefault(double.NaN))
                    {
                        TrueHeading = angle.Heading
                    };

                    positions[i] = position;
                    minLat = Math.Min(minLat, position.Latitude);
                    minLong = Math.Min(minLong, position.Longitude);
                    maxLat = Math.Max(maxLat, position.Latitude);
                    maxLong = Math.Max(maxLong, position.Longitude);
                }

                // The line geometry is built from the track's coordinates, while the position list
                // goes out as the separate partial-geometry payload.
                var geoLocation = JsonConvert.SerializeObject(new CoordinateCollection(track.Coordinates).ToLineString());
                var geoJson = JsonConvert.SerializeObject(positions);
                return new ImportablePartialGeometry(GeoSpatialValueTypes.Line, geoLocation,
                    new GeographicBoundingBox(minLat, minLong, maxLat, maxLong), geoJson);
            }

            /// <summary>
            /// Each part is converted with the same readers as single geometries; nested kinds
            /// other than these four raise a warning and are skipped.
            /// </summary>
            private async IAsyncEnumerable<ImportableGeometry> GetGeometryFromMultipleGeometry(
                MultipleGeometry multipleGeometry)
            {
                if (multipleGeometry.Geometry is null)
                    yield break;

                foreach (var geometry in multipleGeometry.Geometry)
                {
                    ImportableGeometry geo;
                    switch (geometry)
                    {
                        case Track track:
                            geo = GetGeometryForTrack(track);
                            break;
                        case LineString lineString:
                            geo = GetGeometryForLineString(lineString);
                            break;
                        case Point point:
                            geo = GetGeometryForPoint(point);
                            break;
                        case Polygon polygon:
                            geo = GetGeometryForPolygon(polygon);
                            break;
                        default:
                            _source.Warn($"KML geometry type {geometry.GetType().Name} is not supported");
                            continue;
                    }

                    // Line and polygon readers can return null; such entries are skipped so the
                    // stream holds no null entries.
                    if (geo is null)
                        continue;

                    yield return geo;
                }
            }
        }
    }
}
