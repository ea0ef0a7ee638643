/*
 * Builds and parses GeoPackage geometry blobs, each made of a header handled by
 * GeoPackageBinaryHeader followed by WKB bytes. The geometry overloads work out the ordinate code
 * and the envelope, then call the raw overload that assembles the flag byte. The byte[] overloads
 * wrap the stream overloads in a MemoryStream, and Read parses the header and keeps the rest as
 * WKB.
 */
using System.Buffers;
using GARRINIX.Geometry;
using NetTopologySuite.Geometries;
using Galsanex.Model;
using Galsanex.Storage.Model;
using Galsanex.Storage.Model.TraitData;

namespace Galsanex.Data.GeoPackage
{
    /// <summary>
    /// A record for top-level reading and writing geopackage geometry buffers.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal record GeoPackageGeometryBinary(GeoPackageBinaryHeader Header, byte[] Wkb);

    // ReSharper disable once InconsistentNaming
    internal static class StandardGeoPackageBinary
    {

        public static GeoPackageGeometryBinary Read(byte[] data)
        {
            using var stream = new MemoryStream(data);

            var (header, wkb) = Read(stream);
            return new GeoPackageGeometryBinary(header, wkb);
        }

        public static byte[] Write(IGeometry geom, GeospatialValue data)
        {
            if (geom == null) throw new ArgumentNullException(nameof(geom));

            using var stream = new MemoryStream();

            Write(geom, data, stream);

            return stream.ToArray();
        }

        public static byte[] Write(int ordinates, byte[] wkb, Envelope envelope, int srid)
        {
            if (wkb == null) throw new ArgumentNullException(nameof(wkb));

            using var stream = new MemoryStream();

            Write(ordinates, wkb, envelope, srid, stream);
            
            return stream.ToArray();
        }

        public static void Write(IGeometry geom, GeospatialValue data, Stream stream)
        {
            if (geom == null) throw new ArgumentNullException(nameof(geom));
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            var geometryType = geom.GeometryType;
            var wkb = geom.ToWkb();
            
            // A null WKB writes nothing, not even a header, so the byte[] overload returns an
            // empty array.
            if (wkb == null) return;

            // Every blob built from a geometry gets srs id 4326, whatever the value holds.
            const int SrsId = 4326;

            // 3D types give ordinate code 2, while 2D and unlisted types give 1.
            var ordinates = geometryType switch
                            {
                                GeometryType.Point2D => 1,
                                GeometryType.Point3D => 2,
                                GeometryType.Line2D => 1,
                                GeometryType.Line3D => 2,
                                GeometryType.Polygon2D => 1,
                                GeometryType.Polygon3D => 2,
                                _ => 1
                            };

            // A missing value or bounding box yields an all-zero envelope instead of an error.
            var boundingBox = data?.BoundingBox;
            Write(ordinates, 
                  wkb, 
                  new Envelope(boundingBox?.MinX ?? 0, boundingBox?.MaxX ?? 0, boundingBox?.MinY ?? 0, boundingBox?.MaxY ?? 0),
                  SrsId, 
                  stream);
        }

        public static void Write(int ordinates, byte[] wkb, Envelope envelope, int srid, Stream stream)
        {
            // Disposing the writer also closes the stream, including one passed in by a caller.
            // The byte[] overloads still work because MemoryStream.ToArray is allowed after the
            // stream is closed.
            using var writer = new BinaryWriter(stream);

            var binaryType   = 1; 

            var emptyGeom    = (wkb.Length == 0) ? 1 : 0;
            // For example, ordinates 1 with non-empty WKB gives 1 + 2 + 0 = 3, ordinates 2 gives
            // 5, and an empty WKB adds 16.
            var byteFlag     = (byte)(binaryType + (ordinates << 1) + (emptyGeom << 4));

            var header = new GeoPackageBinaryHeader
                         {
                             Extent = envelope,
                             Flags = byteFlag,
                             SrsId = srid
                         };

            GeoPackageBinaryHeader.Write(writer, header);

            writer.Write(wkb);
        }

        public static byte[] Create(GeospatialValue geoSpatialTraitData)
        {
            // A null geometry is not caught here, so Write then throws ArgumentNullException.
            var geometry = geoSpatialTraitData.DeserializeGeometry()!;
            
            return Write(geometry, geoSpatialTraitData);
        }

        private static (GeoPackageBinaryHeader, byte[] wkb) Read(Stream stream)
        {
            using var reader = new BinaryReader(stream);

            var header = GeoPackageBinaryHeader.Read(reader);

            // All bytes after the header become the WKB.
            return (header, reader.ReadBytes((int) (stream.Length - stream.Position)));
        }
    }
}
