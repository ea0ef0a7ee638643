// Stand-in for the Mapbox vector tile reader (namespace Mapbox.Vector.Tile): layers and features with
// their geometry decoded into tile space. The protobuf is read by NetTopologySuite.IO.VectorTiles.Mapbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MapboxTile = NetTopologySuite.IO.VectorTiles.Mapbox.Tile;

namespace Mapbox.Vector.Tile
{
    public static class Tile
    {
        public enum GeomType
        {
            Unknown = 0,
            Point = 1,
            Linestring = 2,
            Polygon = 3,
        }
    }

    /// <summary>A position in tile space (0 to the layer extent; parts of a feature may lie outside).</summary>
    public class Coordinate
    {
        public long X { get; set; }
        public long Y { get; set; }

        public override string ToString() => $"{X},{Y}";
    }

    public class VectorTileFeature
    {
        public string Id { get; set; }
        public Tile.GeomType GeometryType { get; set; }
        /// <summary>One segment per part: the points of a multipoint, each line, each polygon ring.</summary>
        public List<ArraySegment<Coordinate>> Geometry { get; set; } = new();
        public List<KeyValuePair<string, object>> Attributes { get; set; } = new();
        public uint Extent { get; set; }
    }

    public class VectorTileLayer
    {
        public string Name { get; set; }
        public uint Version { get; set; }
        public uint Extent { get; set; }
        public List<VectorTileFeature> VectorTileFeatures { get; set; } = new();
    }

    public static class VectorTileParser
    {
        private const int MoveTo = 1;
        private const int LineTo = 2;
        private const int ClosePath = 7;

        /// <summary>Reads an uncompressed tile.</summary>
        public static List<VectorTileLayer> Parse(Stream stream)
        {
            var tile = ProtoBuf.Serializer.Deserialize<MapboxTile>(stream);
            var layers = new List<VectorTileLayer>();
            foreach (var layer in tile.Layers)
            {
                var result = new VectorTileLayer { Name = layer.Name, Version = layer.Version, Extent = layer.Extent };
                foreach (var feature in layer.Features)
                {
                    result.VectorTileFeatures.Add(new VectorTileFeature
                    {
                        Id = feature.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                        GeometryType = (Tile.GeomType)(int)feature.Type,
                        Geometry = DecodeGeometry(feature.Geometry),
                        Attributes = DecodeAttributes(layer, feature.Tags),
                        Extent = layer.Extent,
                    });
                }
                layers.Add(result);
            }
            return layers;
        }

        private static List<KeyValuePair<string, object>> DecodeAttributes(MapboxTile.Layer layer, List<uint> tags)
        {
            var attributes = new List<KeyValuePair<string, object>>();
            for (int i = 0; i + 1 < tags.Count; i += 2)
            {
                var value = layer.Values[(int)tags[i + 1]];
                object v = value.HasStringValue ? value.StringValue
                    : value.HasFloatValue ? value.FloatValue
                    : value.HasDoubleValue ? value.DoubleValue
                    : value.HasIntValue ? value.IntValue
                    : value.HasUIntValue ? value.UintValue
                    : value.HasSIntValue ? value.SintValue
                    : value.HasBoolValue ? value.BoolValue
                    : null;
                attributes.Add(new KeyValuePair<string, object>(layer.Keys[(int)tags[i]], v));
            }
            return attributes;
        }

        /// <summary>
        /// Decodes the command stream: MoveTo starts a part (each point of a multipoint is its own
        /// part), LineTo extends it, ClosePath repeats the first point of the ring. Parameters are
        /// zigzag-encoded deltas from the cursor.
        /// </summary>
        private static List<ArraySegment<Coordinate>> DecodeGeometry(List<uint> commands)
        {
            var parts = new List<ArraySegment<Coordinate>>();
            var current = new List<Coordinate>();
            long x = 0, y = 0;
            int i = 0;
            while (i < commands.Count)
            {
                uint header = commands[i++];
                int command = (int)(header & 0x7);
                int count = (int)(header >> 3);
                if (command == ClosePath)
                {
                    if (current.Count > 0)
                        current.Add(new Coordinate { X = current[0].X, Y = current[0].Y });
                    continue;
                }
                for (int n = 0; n < count && i + 1 < commands.Count; n++)
                {
                    if (command == MoveTo && current.Count > 0)
                    {
                        parts.Add(new ArraySegment<Coordinate>(current.ToArray()));
                        current = new List<Coordinate>();
                    }
                    x += ZigZag(commands[i++]);
                    y += ZigZag(commands[i++]);
                    if (command == MoveTo || command == LineTo)
                        current.Add(new Coordinate { X = x, Y = y });
                }
            }
            if (current.Count > 0)
                parts.Add(new ArraySegment<Coordinate>(current.ToArray()));
            return parts;
        }

        private static long ZigZag(uint value) => (value >> 1) ^ -(long)(value & 1);
    }
}
