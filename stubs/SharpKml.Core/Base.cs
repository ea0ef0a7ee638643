// Stand-in for SharpKml.Core: the value types (Vector, Color32) and the parser of KML text.
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using SharpKml.Dom;

namespace SharpKml.Base
{
    /// <summary>A position: latitude, longitude and an optional altitude (KML writes them as lon,lat[,alt]).</summary>
    public sealed class Vector
    {
        public Vector() { }

        public Vector(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public Vector(double latitude, double longitude, double altitude) : this(latitude, longitude)
        {
            Altitude = altitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Altitude { get; set; }

        internal string ToKml() => Altitude.HasValue
            ? string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", Longitude, Latitude, Altitude.Value)
            : string.Format(CultureInfo.InvariantCulture, "{0},{1}", Longitude, Latitude);

        /// <summary>Reads "lon,lat[,alt]" (or the space separated gx form "lon lat [alt]").</summary>
        internal static Vector? Parse(string text, char separator)
        {
            var parts = text.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2
                || !double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var lon)
                || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var lat))
            {
                return null;
            }
            var vector = new Vector(lat, lon);
            if (parts.Length > 2 && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var alt))
            {
                vector.Altitude = alt;
            }
            return vector;
        }
    }

    /// <summary>A KML colour, written as the hex digits aabbggrr.</summary>
    public struct Color32 : IEquatable<Color32>
    {
        public Color32(byte alpha, byte blue, byte green, byte red)
        {
            Alpha = alpha;
            Blue = blue;
            Green = green;
            Red = red;
        }

        public byte Alpha { get; }
        public byte Blue { get; }
        public byte Green { get; }
        public byte Red { get; }

        /// <summary>Reads hex digits (an optional leading '#') as the value aabbggrr.</summary>
        public static Color32 Parse(string value)
        {
            var hex = (value ?? throw new ArgumentNullException(nameof(value))).Trim().TrimStart('#');
            var abgr = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return new Color32((byte)(abgr >> 24), (byte)(abgr >> 16), (byte)(abgr >> 8), (byte)abgr);
        }

        public override string ToString() => $"{Alpha:x2}{Blue:x2}{Green:x2}{Red:x2}";
        public bool Equals(Color32 other) => Alpha == other.Alpha && Blue == other.Blue && Green == other.Green && Red == other.Red;
        public override bool Equals(object? obj) => obj is Color32 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Alpha, Blue, Green, Red);
    }

    /// <summary>Reads KML text into the DOM; any namespace (or none) is accepted.</summary>
    public sealed class Parser
    {
        public Element? Root { get; private set; }

        /// <summary>
        /// The namespaces argument is ignored here, so the root element is read whatever its
        /// namespace. In SharpKml, true makes the parser respect namespaces and false makes it
        /// ignore them.
        /// </summary>
        public void Parse(Stream input, bool namespaces = true)
        {
            var document = XDocument.Load(input);
            Root = document.Root is null ? null : Element.FromXml(document.Root);
        }

        public void ParseString(string xml, bool namespaces = true)
        {
            var document = XDocument.Parse(xml);
            Root = document.Root is null ? null : Element.FromXml(document.Root);
        }
    }
}
