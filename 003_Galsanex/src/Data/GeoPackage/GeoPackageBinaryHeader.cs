/*
 * Reads and writes the header that comes before the geometry bytes in a GeoPackage blob. Read
 * consumes the magic, version and flags first, because the flags decide the byte order of the SRS
 * id and how many envelope doubles follow. When it returns, the reader is positioned just after
 * the header. Write emits the same layout, but takes the envelope size from the flags alone, so
 * Flags and Extent must agree.
 */
using System.Buffers.Binary;
using NetTopologySuite.Geometries;

namespace Galsanex.Data.GeoPackage
{
    /// <summary>
    /// The header in front of the WKB of a GeoPackage geometry blob: magic "GP", version, flags,
    /// SRS id and an optional envelope. Flag bit 0 gives the byte order (1 = little endian), bits 1
    /// to 3 the envelope contents (0 none, 1 XY, 2 XYZ, 3 XYM, 4 XYZM) and bit 4 marks an empty
    /// geometry.
    /// </summary>
    internal class GeoPackageBinaryHeader
    {
        public static readonly byte[] MagicNumber = { 0x47, 0x50 };

        /// <summary>
        /// Each instance gets its own copy, so changing one header's Magic array cannot alter the
        /// shared MagicNumber.
        /// </summary>
        public byte[] Magic { get; set; } = (byte[])MagicNumber.Clone();

        public byte Version { get; set; }

        public byte Flags { get; set; }

        public int SrsId { get; set; }

        public Envelope Extent { get; set; }

        /// <summary>
        /// Example: Flags 0x03 gives IsLittleEndian true and EnvelopeIndicator (3 &gt;&gt; 1) &amp;
        /// 7 = 1, which means XY and four doubles.
        /// </summary>
        public bool IsLittleEndian => (Flags & 0x01) != 0;

        public int EnvelopeIndicator => (Flags >> 1) & 0x07;

        public bool IsEmpty => (Flags & 0x10) != 0;

        /// <summary>
        /// Indicator 0 and the values 5 to 7 give 0, so no envelope bytes are read or written for
        /// them.
        /// </summary>
        private static int EnvelopeDoubles(int indicator) => indicator switch
        {
            1 => 4,
            2 or 3 => 6,
            4 => 8,
            _ => 0,
        };

        public static GeoPackageBinaryHeader Read(BinaryReader reader)
        {
            var header = new GeoPackageBinaryHeader
            {
                Magic = reader.ReadBytes(2),
                Version = reader.ReadByte(),
                Flags = reader.ReadByte(),
            };

            var srsId = reader.ReadBytes(4);
            // The SRS id follows the flag bit rather than the BinaryReader's own little-endian
            // order.
            header.SrsId = header.IsLittleEndian ? BinaryPrimitives.ReadInt32LittleEndian(srsId) : BinaryPrimitives.ReadInt32BigEndian(srsId);

            // Every stored double is read, including z and m, so that the reader moves past them;
            // only the first four feed the extent.
            var values = new double[EnvelopeDoubles(header.EnvelopeIndicator)];
            for (int i = 0; i < values.Length; i++)
            {
                var bytes = reader.ReadBytes(8);
                values[i] = header.IsLittleEndian ? BinaryPrimitives.ReadDoubleLittleEndian(bytes) : BinaryPrimitives.ReadDoubleBigEndian(bytes);
            }

            // The envelope is stored as min x, max x, min y, max y (then z and/or m).
            header.Extent = values.Length >= 4 ? new Envelope(values[0], values[1], values[2], values[3]) : new Envelope();
            return header;
        }

        public static void Write(BinaryWriter writer, GeoPackageBinaryHeader header)
        {
            writer.Write(header.Magic, 0, 2);
            writer.Write(header.Version);
            writer.Write(header.Flags);

            // One 8-byte buffer is reused: the SRS id uses its first four bytes, and each double
            // uses all eight.
            Span<byte> buffer = stackalloc byte[8];
            WriteInt32(writer, header.SrsId, header.IsLittleEndian, buffer);

            var count = EnvelopeDoubles(header.EnvelopeIndicator);
            if (count == 0)
            {
                return;
            }

            // A missing or null extent is written as zeros. Slots after the fourth (z and m) are
            // always zero, because Envelope holds only x and y.
            var extent = header.Extent ?? new Envelope();
            var values = new double[count];
            if (!extent.IsNull)
            {
                values[0] = extent.MinX;
                values[1] = extent.MaxX;
                values[2] = extent.MinY;
                values[3] = extent.MaxY;
            }
            foreach (var value in values)
            {
                if (header.IsLittleEndian)
                    BinaryPrimitives.WriteDoubleLittleEndian(buffer, value);
                else
                    BinaryPrimitives.WriteDoubleBigEndian(buffer, value);
                writer.Write(buffer);
            }
        }

        private static void WriteInt32(BinaryWriter writer, int value, bool littleEndian, Span<byte> buffer)
        {
            if (littleEndian)
                BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
            else
                BinaryPrimitives.WriteInt32BigEndian(buffer, value);
            // Only the first four bytes of the shared buffer hold the int.
            writer.Write(buffer.Slice(0, 4));
        }
    }
}
