/*
 * Builds point geometries for a trait from one or more import columns. Column names are classed as
 * latitude, longitude or altitude by three regular expressions. GetGeometry parses a single column
 * as a whole location string or JSON through ParsePoint, and otherwise pairs separate coordinate
 * columns in ParseMultiple. Both paths share ParseFullLocation, which decides between
 * degrees-minutes-seconds, decimal degrees and x-y order. Both paths also apply the optional
 * SpatialServices transform to text coordinates before the point is serialised to GeoJSON with its
 * bounds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GeoJSON.Net.Geometry;
using LorroMex; using GARRINIX.Android;
using GARRINIX.CoordinateSystems;
using GARRINIX.Geometry;
using GARRINIX.Positioning;
using Newtonsoft.Json;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitValueTypes;
using Galsanex.ViewModel;
using Position = GeoJSON.Net.Geometry.Position;

namespace Galsanex.Data.Import
{
    public class MappedImportablePoint : MappedImportableField
    {
        /// <summary>
        /// Matches whole words only, so "Altitude (m)" matches but "alt_m" does not, because the
        /// underscore counts as a word character for \b.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex AltitudeRegex =
            new System.Text.RegularExpressions.Regex(
                @"\b(alt(itude)?|z|height|elevation)\b",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The short names lat, y and n must be whole words, while latitude and northing match
        /// anywhere in a name, so "GPS Latitude" and "Northings" both match.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex LatitudeRegex =
            new System.Text.RegularExpressions.Regex(
                @"\b(lat|y|n)\b|latitude|northing",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        /// <summary>
        /// The first alternative accepts lon, lng, long and longitude as whole words, and easting
        /// matches anywhere. Because x and e are whole-word matches, a column named "E" counts as
        /// longitude.
        /// </summary>
        internal static readonly System.Text.RegularExpressions.Regex LongitudeRegex =
            new System.Text.RegularExpressions.Regex(
                @"\b(lo?n(g)?(itude)?|x|e)\b|easting",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase |
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);

        public MappedImportablePoint(Trait trait, ISpatialReferenceServices spatialServices,
            params ImportableField[] sourceFields) : base(trait, sourceFields)
        {
            // GetGeometry treats exactly one column as a full location and more than one as
            // separate coordinate columns, so zero columns can never form a point.
            if (sourceFields.Length == 0)
            {
                throw new ArgumentException("At least one source field must be provided");
            }

            SpatialServices = spatialServices;
        }

        public ISpatialReferenceServices SpatialServices { get; }

        /// <summary>
        /// A match on any one of the three expressions is enough for a column name to count as a
        /// coordinate part.
        /// </summary>
        public static bool MatchesParseableField(ImportableField field)
        {
            return LatitudeRegex.IsMatch(field.Name) || LongitudeRegex.IsMatch(field.Name) ||
                AltitudeRegex.IsMatch(field.Name);
        }

        internal static Point ParseFullLocation(string value, ISpatialReferenceServices? spatialServices = null)
        {
            Point? point = null;
            string[] values;
            // Commas take precedence: "45.5, -73.6" splits on the comma, and only a string without
            // any comma is split on single spaces. Each part loses surrounding whitespace and
            // degree signs.
            if (value.Contains(","))
            {
                values = value.Split(',').Select(t => t.Trim().Trim('°').Trim('°')).ToArray();
            }
            else
            {
                // Assume space-delimited
                values = value.Split(' ').Select(t => t.Trim().Trim('°').Trim('°')).ToArray();
            }

            // Reads the parts in latitude, longitude, optional altitude order. With any other part
            // count it leaves point unchanged, and point is still null wherever this is called.
            Point? ParseLatLng()
            {
                if (values.Length == 2)
                {
                    point = new Point(new Position(values[0], values[1]));
                }
                else if (values.Length == 3)
                {
                    point = new Point(new Position(values[0], values[1], values[2]));
                }

                return point;
            }

            // Fewer than two parts, or only blank parts such as those from ", ", cannot form a
            // point.
            if (values.Length < 2 || values.All(string.IsNullOrWhiteSpace))
            {
                return null;
            }

            // Degree signs together with minute or second marks mean degrees-minutes-seconds, and
            // the first two parts go through GnssPosition.ParseCoordinate. If either part fails,
            // the parts are retried as plain numbers through ParseLatLng.
            if (value.Contains('°') || value.Contains('°'))
            {
                // DMS
                if (value.Contains("\'") || value.Contains("\""))
                {
                    var lat = GnssPosition.ParseCoordinate(values[0]);
                    if (lat.HasValue)
                    {
                        var lng = GnssPosition.ParseCoordinate(values[1]);
                        if (lng.HasValue)
                        {
                            if (values.Length > 2)
                            {
                                double altitude;
                                // A third part that does not parse leaves altitude at 0 rather
                                // than omitting it.
                                double.TryParse(values[2], out altitude);
                                // This return comes before the SpatialServices transform at the
                                // end of the method, so DMS results are never transformed.
                                return new Point(new Position(lat.Value, lng.Value, altitude));
                            }

                            return new Point(new Position(lat.Value, lng.Value, null));
                        }
                    }
                }

                point = ParseLatLng();
            }
            else if (FallsWithinLatitudeLongitudeRange(values))
            {
                point = ParseLatLng();
                // DD
            }
            else
            {
                // XY ordered geographic coordinates
                if (values.Length == 2)
                {
                    // Out-of-range pairs are taken as x, y and swapped. For example, "100, 10"
                    // fails the range test because 100 exceeds 90, so it becomes latitude 10,
                    // longitude 100. Projected pairs such as "500000, 4649776" land here too, and
                    // four or more parts leave point null.
                    point = new Point(new Position(values[1], values[0]));
                }
                else if (values.Length == 3)
                {
                    point = new Point(new Position(values[1], values[0], values[2]));
                }
            }


            // Transform receives x then y (longitude, latitude), and its newY and newX results are
            // written back as latitude and longitude, keeping the altitude.
            if (spatialServices != null && point != null)
            {
                var pos = (Position)point.Coordinates;
                var xy = spatialServices.Transform(pos.Longitude, pos.Latitude);
                var x = xy.newX;
                var y = xy.newY;
                point = new Point(new Position(y, x, pos.Altitude));
            }

            return point;
        }

        /// <summary>
        /// Bounds are inclusive, so "90, 180" counts as in range. A first or second part that is
        /// not an invariant-culture number fails the test.
        /// </summary>
        private static bool FallsWithinLatitudeLongitudeRange(IReadOnlyList<string> values)
        {
            return values.Count > 1 &&
                double.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat) &&
                double.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lng) &&
                lat <= 90 && lat >= -90 && lng <= 180 && lng >= -180;
        }

        /// <summary>
        /// Returns null when the text yields no point.
        /// </summary>
        private static ImportableGeometry? ParsePoint(string value, ISpatialReferenceServices? spatialServices)
        {
            value = value.Trim();
            Point point = null;
            if (value.StartsWith("{") && value.EndsWith("}"))
            {
                // JSON is recognised by key names in the text: a GnssPosition if both accuracy
                // fields appear, otherwise a GeoJSON Point if type and coordinates appear. Any
                // other object yields null, and neither JSON form goes through SpatialServices.
                if (value.Contains("Accuracy") && value.Contains("EstimatedHorizontalError"))
                {
                    // Probably a GNSS position
                    var pos = JsonConvert.DeserializeObject<GnssPosition>(value);
                    point = pos.ToPoint();
                }
                else if (value.Contains("type") && value.Contains("coordinates"))
                {
                    // Probably a point
                    point = JsonConvert.DeserializeObject<Point>(value);
                }
            }
            else
            {
                point = ParseFullLocation(value, spatialServices);
            }

            return point != null
                ? new ImportablePartialGeometry(GeoSpatialValueTypes.Point, JsonConvert.SerializeObject(point),
                    point.GetBounds(), value)
                : null;
        }

        public override async IAsyncEnumerable<ImportableGeometry> GetGeometry(IParsedFieldImportableRecord record)
        {
            // A single column holds the whole location. An empty or missing first value yields no
            // geometry at all rather than an error.
            if (SourceFields.Count == 1)
            {
                var coordinate = await record.GetString(SourceFields[0]).FirstOrDefaultAsync().ConfigureAwait(false);
                if (string.IsNullOrEmpty(coordinate?.Value))
                {
                    yield break;
                }

                var point = ParsePoint(coordinate.Value, SpatialServices);
                if (point != null)
                {
                    yield return point;
                }
            }
            else
            {
                // Several columns are combined into one point, and ParseMultiple throws
                // ImportException when they cannot be resolved.
                var geoPoint = await ParseMultiple(record).ConfigureAwait(false);
                if (geoPoint != null)
                {
                    yield return geoPoint;
                }
            }
        }

        private async Task<ImportableGeometry?> ParseMultiple(IParsedFieldImportableRecord record)
        {
            // Each lookup takes the first column whose name matches, so column order decides ties.
            var latitudeField = SourceFields.FirstOrDefault(s => LatitudeRegex.IsMatch(s.Name));
            var longitudeField = SourceFields.FirstOrDefault(s => LongitudeRegex.IsMatch(s.Name));
            var altitudeField = SourceFields.FirstOrDefault(s => AltitudeRegex.IsMatch(s.Name));

            // With no name match, falls back to loose rules in which a name ending or starting
            // with y becomes latitude and x becomes longitude.
            if (latitudeField == null && longitudeField == null)
            {
                // Checks run in order for each role. For example, "PosY" and "lng_deg" match no
                // expression above, so "PosY" becomes latitude through its trailing y and
                // "lng_deg" becomes longitude through the lng substring.
                latitudeField = SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("lat")) ??
                    SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().EndsWith('y')) ??
                    SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().StartsWith("y"));
                longitudeField = SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("lng")) ??
                    SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().Contains("long")) ??
                    SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().EndsWith('x')) ??
                    SourceFields.FirstOrDefault(s => s.Name.ToLowerInvariant().StartsWith("x"));
                if (latitudeField == null && longitudeField == null)
                {
                    throw new ImportException(
                        "Could not find the latitude and longitude values. Ensure they are named correctly.");
                }
            }

            // When only one role was found, a set of exactly two columns lets the other column
            // take the missing role. With three or more columns the choice is ambiguous, so the
            // import stops.
            if (latitudeField == null)
            {
                if (SourceFields.Count == 2)
                {
                    latitudeField = SourceFields.First(f => f != longitudeField);
                }
                else
                {
                    throw new ImportException("Could not determine the latitude value");
                }
            }

            if (longitudeField == null)
            {
                if (SourceFields.Count == 2)
                {
                    longitudeField = SourceFields.First(f => f != latitudeField);
                }
                else
                {
                    throw new ImportException("Could not determine the longitude value");
                }
            }

            var warnings = new List<string>();
            // Latitude and longitude warnings are held back and reported only once both values are
            // known to be usable. Altitude warnings go to Warn at once.
            var latitude = await record.GetDecimal(latitudeField, warn => warnings.Add(warn)).FirstOrDefaultAsync()
                .ConfigureAwait(false);
            var longitude = await record.GetDecimal(longitudeField, warn => warnings.Add(warn)).FirstOrDefaultAsync()
                .ConfigureAwait(false);
            var altitude = altitudeField != null
                ? await record.GetDecimal(altitudeField, Warn).FirstOrDefaultAsync()
                    .ConfigureAwait(false)
                : null;
            // Neither column parsed as a number, as with degrees-minutes-seconds text. The two
            // strings are therefore joined as "lat, lng" and handed to ParseFullLocation.
            if (latitude == null && longitude == null)
            {
                var latitudeString = await record.GetString(latitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
                var longitudeString =
                    await record.GetString(longitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
                // We can't parse either
                var value = (latitudeString?.SimpleTextValue + ", " + longitudeString?.SimpleTextValue).Trim();
                // When both strings are missing, the joined text is just ",", one character long,
                // so it is rejected here before parsing.
                if (value.Length < 2)
                {
                    throw new ImportException("The latitude/longitude could not be interpreted from the values \"(" +
                        latitudeString?.SimpleTextValue + ", " + longitudeString?.SimpleTextValue + ")\"");
                }

                var point = ParseFullLocation(value, SpatialServices);
                if (point == null)
                {
                    throw new ImportException("The latitude/longitude could not be interpreted from the values \"(" +
                        latitudeString?.SimpleTextValue + ", " + longitudeString?.SimpleTextValue + ")\"");
                }

                // Unlike the numeric path, this result is a plain ImportableGeometry without
                // source text.
                return new ImportableGeometry(GeoSpatialValueTypes.Point, JsonConvert.SerializeObject(point),
                    point.GetBounds());
            }

            // Only one side parsed, and the message quotes the raw text of the side that failed.
            if (latitude == null)
            {
                var latitudeString = await record.GetString(latitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
                throw new ImportException("The latitude could not be interpreted from the value \"" +
                    latitudeString?.SimpleTextValue + "\"");
            }

            if (longitude == null)
            {
                var longitudeString =
                    await record.GetString(longitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
                throw new ImportException("The longitude could not be interpreted from the value \"" +
                    longitudeString?.SimpleTextValue + "\"");
            }

            if (warnings.Count > 0)
            {
                foreach (var warn in warnings)
                {
                    Warn(warn);
                }
            }

            // An unreadable altitude is only a warning, and the point is still built without
            // altitude.
            if (altitudeField != null && altitude == null)
            {
                var altitudeString =
                    await record.GetString(altitudeField).FirstOrDefaultAsync().ConfigureAwait(false);
                Warn("The altitude could not be interpreted from the value \"" + altitudeString?.SimpleTextValue + "\"");
            }

            var lat = latitude.Value;
            var lng = longitude.Value;
            // Same x, y order as in ParseFullLocation: longitude goes in as x and latitude as y.
            if (SpatialServices != null)
            {
                var xy = SpatialServices.Transform(lng, lat);
                var x = xy.newX;
                var y = xy.newY;
                lng = x;
                lat = y;
            }

            var p = new Point(new Position(lat, lng, altitude?.Value));
            // The source text stored with the geometry is JSON of the coordinates after any
            // transform, not the raw column values.
            return new ImportablePartialGeometry(GeoSpatialValueTypes.Point, JsonConvert.SerializeObject(p),
                p.GetBounds(), JsonConvert.SerializeObject(new { Longitude = lng, Latitude = lat, Altitude = altitude?.Value }));
        }
    }
}
