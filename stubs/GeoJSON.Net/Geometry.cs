// Stand-in for GeoJSON.Net: Position, Point, LineString and Polygon with the members the program calls.
// The GeoJSON text is read and written by NetTopologySuite.IO.GeoJSON (x = longitude, y = latitude, z = altitude).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NetTopologySuite.IO;
using Nts = NetTopologySuite.Geometries;

namespace GeoJSON.Net.Geometry
{
    public interface IPosition
    {
        double Latitude { get; }
        double Longitude { get; }
        double? Altitude { get; }
    }

    public class Position : IPosition, IEquatable<Position>
    {
        public Position(double latitude, double longitude, double? altitude = null)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
        }

        /// <summary>Reads the parts as invariant-culture numbers; a blank altitude is none.</summary>
        public Position(string latitude, string longitude, string? altitude = null)
            : this(double.Parse(latitude, System.Globalization.CultureInfo.InvariantCulture),
                   double.Parse(longitude, System.Globalization.CultureInfo.InvariantCulture),
                   string.IsNullOrWhiteSpace(altitude) ? null : double.Parse(altitude, System.Globalization.CultureInfo.InvariantCulture))
        {
        }

        public double Latitude { get; }
        public double Longitude { get; }
        public double? Altitude { get; }

        public bool Equals(Position? other) => other is not null && Latitude == other.Latitude && Longitude == other.Longitude && Altitude == other.Altitude;
        public override bool Equals(object? obj) => Equals(obj as Position);
        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude, Altitude);
        public override string ToString() => Altitude is null ? $"Latitude: {Latitude}, Longitude: {Longitude}" : $"Latitude: {Latitude}, Longitude: {Longitude}, Altitude: {Altitude}";
    }

    /// <summary>
    /// This interface is empty in this stub. In GeoJSON.Net it exposes the geometry's Type, so here
    /// the kind of geometry can be told only from the concrete class.
    /// </summary>
    public interface IGeometryObject
    {
    }

    /// <summary>Reads and writes the geometries as GeoJSON through NetTopologySuite.</summary>
    public sealed class GeometryConverter : JsonConverter
    {
        private static readonly Nts.GeometryFactory Factory = new Nts.GeometryFactory();

        public override bool CanConvert(Type objectType) => typeof(IGeometryObject).IsAssignableFrom(objectType);

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
        {
            if (value is null)
            {
                writer.WriteNull();
                return;
            }
            // Three dimensions, so an altitude is kept; a position without one is written 2D.
            GeoJsonSerializer.Create(new JsonSerializerSettings(), Factory, 3).Serialize(writer, ToNts((IGeometryObject)value));
        }

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token.Type == JTokenType.Null)
            {
                return null;
            }
            var geometry = token.ToObject<Nts.Geometry>(GeoJsonSerializer.Create(new JsonSerializerSettings(), Factory, 3));
            var result = FromNts(geometry);
            if (!objectType.IsInstanceOfType(result))
            {
                throw new JsonSerializationException($"GeoJSON {geometry.GeometryType} cannot be read as {objectType.Name}");
            }
            return result;
        }

        private static Nts.Coordinate ToCoordinate(IPosition p) =>
            p.Altitude.HasValue ? new Nts.CoordinateZ(p.Longitude, p.Latitude, p.Altitude.Value) : new Nts.Coordinate(p.Longitude, p.Latitude);

        private static Position FromCoordinate(Nts.Coordinate c) => new Position(c.Y, c.X, double.IsNaN(c.Z) ? null : c.Z);

        /// <summary>
        /// Only Point, LineString and Polygon convert in either direction in this stub, and any
        /// other geometry, such as a MultiPolygon read from GeoJSON, throws NotSupportedException.
        /// GeoJSON.Net handles every GeoJSON geometry type.
        /// </summary>
        private static Nts.Geometry ToNts(IGeometryObject geometry) => geometry switch
        {
            Point p => Factory.CreatePoint(ToCoordinate(p.Coordinates)),
            LineString l => Factory.CreateLineString(l.Coordinates.Select(ToCoordinate).ToArray()),
            Polygon g => Factory.CreatePolygon(
                Factory.CreateLinearRing(g.Coordinates[0].Coordinates.Select(ToCoordinate).ToArray()),
                g.Coordinates.Skip(1).Select(r => Factory.CreateLinearRing(r.Coordinates.Select(ToCoordinate).ToArray())).ToArray()),
            _ => throw new NotSupportedException(geometry.GetType().Name),
        };

        private static IGeometryObject FromNts(Nts.Geometry geometry) => geometry switch
        {
            Nts.Point p => new Point(FromCoordinate(p.Coordinate)),
            Nts.LineString l => new LineString(l.Coordinates.Select(FromCoordinate)),
            Nts.Polygon g => new Polygon(new[] { g.Shell }.Concat(g.Holes).Select(r => new LineString(r.Coordinates.Select(FromCoordinate)))),
            _ => throw new NotSupportedException(geometry.GeometryType),
        };
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Point : IGeometryObject
    {
        public Point(IPosition coordinates)
        {
            Coordinates = coordinates ?? throw new ArgumentNullException(nameof(coordinates));
        }

        public IPosition Coordinates { get; }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class LineString : IGeometryObject
    {
        public LineString(IEnumerable<IPosition> coordinates)
        {
            Coordinates = new ReadOnlyCollection<IPosition>(coordinates?.ToList() ?? throw new ArgumentNullException(nameof(coordinates)));
            if (Coordinates.Count < 2)
            {
                throw new ArgumentOutOfRangeException(nameof(coordinates), "A LineString needs at least two positions");
            }
        }

        public ReadOnlyCollection<IPosition> Coordinates { get; }

        public bool IsClosed()
        {
            var first = Coordinates[0];
            var last = Coordinates[Coordinates.Count - 1];
            return first.Latitude == last.Latitude && first.Longitude == last.Longitude && first.Altitude == last.Altitude;
        }
    }

    [JsonConverter(typeof(GeometryConverter))]
    public class Polygon : IGeometryObject
    {
        public Polygon(IEnumerable<LineString> coordinates)
        {
            Coordinates = new ReadOnlyCollection<LineString>(coordinates?.ToList() ?? throw new ArgumentNullException(nameof(coordinates)));
            if (Coordinates.Any(ring => !ring.IsClosed()))
            {
                throw new ArgumentException("Every ring of a Polygon must be closed", nameof(coordinates));
            }
        }

        public ReadOnlyCollection<LineString> Coordinates { get; }
    }
}
