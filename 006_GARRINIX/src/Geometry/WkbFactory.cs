/*
 * Every public method fills one byte array through Write, which owns the stream and writer and
 * runs the given lambda against them. Each geometry begins with WriteHeader, which writes the
 * byte-order byte and then the type code. A count and the coordinates follow. Polygons add a ring
 * count and then write each ring as its own counted point list. No state is shared between calls.
 */
using System.Collections.Generic;
using System.IO;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// Writes geometries as well-known binary (ISO form, little endian): 3D types add 1000 to the
    /// 2D type code. X is longitude and Y latitude.
    /// </summary>
    public static class WkbFactory
    {
        private const byte LittleEndian = 1;
        private const uint WkbPoint = 1;
        private const uint WkbLineString = 2;
        private const uint WkbPolygon = 3;
        /// <summary>
        /// Added to a base code to mark a geometry with Z: a 3D line string is written with type 2
        /// + 1000 = 1002.
        /// </summary>
        private const uint ZOffset = 1000;

        public static byte[] GetWkbFromPoint2D(Point2D point) =>
            Write(w =>
            {
                WriteHeader(w, WkbPoint);
                WritePoint(w, point, false);
            });

        public static byte[] GetWkbFromPoint3D(Point3D point) =>
            Write(w =>
            {
                // A 3D point blob is 29 bytes: a 1-byte order flag, a 4-byte type, then three
                // 8-byte doubles.
                WriteHeader(w, WkbPoint + ZOffset);
                WritePoint(w, point, true);
            });

        public static byte[] GetWkbFromLine2D(Polyline2D line) =>
            Write(w =>
            {
                WriteHeader(w, WkbLineString);
                WritePoints(w, line.Points, false);
            });

        public static byte[] GetWkbFromLine3D(Polyline3D line) =>
            Write(w =>
            {
                WriteHeader(w, WkbLineString + ZOffset);
                WritePoints(w, line.Points, true);
            });

        public static byte[] GetWkbFromPolygon2D(Polygon2D polygon) =>
            Write(w =>
            {
                WriteHeader(w, WkbPolygon);
                // Rings are written as given; nothing here closes a ring or checks how many points
                // it has.
                w.Write((uint)polygon.Rings.Count);
                foreach (var ring in polygon.Rings)
                {
                    WritePoints(w, ring, false);
                }
            });

        public static byte[] GetWkbFromPolygon3D(Polygon3D polygon) =>
            Write(w =>
            {
                WriteHeader(w, WkbPolygon + ZOffset);
                w.Write((uint)polygon.Rings.Count);
                foreach (var ring in polygon.Rings)
                {
                    WritePoints(w, ring, true);
                }
            });

        private static byte[] Write(System.Action<BinaryWriter> write)
        {
            using var stream = new MemoryStream();
            // BinaryWriter always writes little endian.
            using (var writer = new BinaryWriter(stream))
            {
                write(writer);
            }

            // ToArray is read only after the writer's using block has ended, so the writer is
            // flushed first; MemoryStream.ToArray still works once the writer has closed the
            // stream.
            return stream.ToArray();
        }

        private static void WriteHeader(BinaryWriter writer, uint type)
        {
            // One byte, then a 4-byte type, gives the 5-byte header that every geometry starts
            // with.
            writer.Write(LittleEndian);
            writer.Write(type);
        }

        /// <summary>
        /// Generic on T so an IList&lt;Point3D&gt; can be passed, because IList&lt;T&gt; does not
        /// convert to IList&lt;Point2D&gt;. Worked size: a 3D line of two points is 5 + 4 + 2 × 24
        /// = 57 bytes.
        /// </summary>
        private static void WritePoints<T>(BinaryWriter writer, IList<T> points, bool withZ) where T : Point2D
        {
            writer.Write((uint)points.Count);
            foreach (var point in points)
            {
                WritePoint(writer, point, withZ);
            }
        }

        private static void WritePoint(BinaryWriter writer, Point2D point, bool withZ)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            if (withZ)
            {
                // When Z is asked for but the point is not a Point3D, NaN is written so the record
                // still holds three doubles.
                writer.Write(point is Point3D point3D ? point3D.Z : double.NaN);
            }
        }
    }
}
