/*
 * Reads an image stream's format, pixel size and geographic footprint, and returns a
 * GeoImageMetaData whose extent is in WGS 84 when one can be found. Read sniffs the magic bytes
 * with GetImageType. TIFF and unrecognised streams go to ReadTiffBoundingBox, which tries a
 * sidecar world file first and then walks the first IFD for GeoTIFF tags; JPEG, BMP and PNG can
 * only use the world file. Bounds in another CRS are transformed through ISpatialReferenceServices
 * or a ProjNet transform built from WKT, and the services' source SRID may be updated along the
 * way. TryRead wraps Read so that NotSupportedException yields size-only metadata, and most
 * helpers save and restore the stream position.
 */
using System.Drawing;
using System.Globalization;
using System.Text;
using DorneBex.DataSync.IO;
using Galsanex.ViewModel.Map; using Galsanex; using Galsanex.Services;
using GARRINIX.CoordinateSystems; using Galsanex.Data; using Galsanex.Storage;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using ProjNet.IO.CoordinateSystems;
using Galsanex.Properties;
using Galsanex.Services.GeoTiff;

namespace Galsanex.Services
{
    /// <summary>
    /// Holds no fields; the only state passed around is the caller's stream, whose position several
    /// methods move and restore, and the optional spatial services.
    /// </summary>
    public static class GeoImageMetaDataReader
    {
        /// <summary>
        /// EPSG code for WGS 84 latitude/longitude; it is the default reported SRID and what an
        /// untransformed extent is taken to be in.
        /// </summary>
        public const int Wgs84Epsg = 4326;
        /// <summary>
        /// GeoTIFF's user-defined code; it is treated as "no EPSG code" and serves as the exclusive
        /// upper bound when a key value is accepted as an EPSG code (1 to 32766).
        /// </summary>
        public const int UserDefinedEpsg = 32767;

        /// <summary>
        /// Detected from magic bytes by GetImageType; Unknown covers every other signature.
        /// </summary>
        public enum ImageType
        {
            Unknown,
            Jpeg,
            Tiff,
            Bmp,
            Png,
            Gif
        }

        /// <summary>
        /// Set to Embedded for GeoTIFF tags, SidecarFile for world/projection files, and None by
        /// TryRead's size-only result.
        /// </summary>
        public enum MetaDataSource
        {
            None,
            Embedded,
            SidecarFile
        }

        /// <summary>
        /// Reads up to eight bytes from the current position and matches the leading magic bytes;
        /// the read-length guards stop a short stream from matching on the zero-filled buffer, e.g.
        /// a stream holding only FF D8 is Jpeg but a one-byte stream is Unknown. The finally block
        /// seeks back even if Read throws, so callers can sniff and then parse from the same place;
        /// the stream must be seekable.
        /// </summary>
        public static ImageType GetImageType(Stream stream)
        {
            long initialPos = stream.Position;
            try
            {
                var header = new byte[8];
                int read = stream.Read(header, 0, header.Length);
                if (read >= 2 && header[0] == 0xFF && header[1] == 0xD8)
                    return ImageType.Jpeg;
                // TIFF has two byte orders, "II" then 42 little-endian or "MM" then 42 big-endian;
                // both map to Tiff, and the TIFF readers pick the order again from the first two
                // bytes.
                if (read >= 4 && header[0] == 0x49 && header[1] == 0x49 && header[2] == 0x2A && header[3] == 0x00)
                    return ImageType.Tiff;
                if (read >= 4 && header[0] == 0x4D && header[1] == 0x4D && header[2] == 0x00 && header[3] == 0x2A)
                    return ImageType.Tiff;
                if (read >= 2 && header[0] == 0x42 && header[1] == 0x4D)
                    return ImageType.Bmp;
                if (read >= 4 && header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47)
                    return ImageType.Png;
                if (read >= 3 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46)
                    return ImageType.Gif;
                return ImageType.Unknown;
            }
            finally
            {
                stream.Seek(initialPos, SeekOrigin.Begin);
            }
        }

        /// <summary>
        /// Unknown is sent down the TIFF path alongside Tiff, so an unrecognised stream is parsed
        /// as a TIFF header. JPEG, BMP and PNG can only be georeferenced from a world file, which
        /// needs a FileStream for its path; when that is absent or yields nothing they fall into
        /// the Gif case and throw NotSupportedException. The TIFF path returns null when no
        /// pixel-scale/tie-point pair is found.
        /// </summary>
        public static async Task<GeoImageMetaData> Read(Stream stream, ISpatialReferenceServices? spatialServices, ILogger logger)
        {
            ImageType imageType = GetImageType(stream);
            switch (imageType)
            {
                case ImageType.Unknown:
                case ImageType.Tiff:
                    return await ReadTiffBoundingBox(stream, spatialServices, logger);
                case ImageType.Jpeg:
                case ImageType.Bmp:
                case ImageType.Png:
                    if (stream is FileStream fs)
                    {
                        GeoImageMetaData world = await TryReadBoundingBoxFromWorldFile(fs, imageType, spatialServices, logger);
                        if (world != null)
                            return world;
                    }

                    // The goto makes a world-file miss share the Gif error path.
                    goto case ImageType.Gif;

                case ImageType.Gif:
                    throw new NotSupportedException(StringResources.GeoImage_FailedToFindGeoMetadataMessage);

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only NotSupportedException is swallowed; InvalidDataException or end-of-stream
        /// exceptions from the readers propagate. When Read throws that exception or returns null,
        /// the image is described with no extent, MetaDataSource.None, the WGS 84 SRID and 8 bits
        /// per sample; for example, a plain PNG with no world file comes back with its header size
        /// and a null extent.
        /// </summary>
        public static async Task<GeoImageMetaData?> TryRead(Stream stream, ISpatialReferenceServices? spatialServices, ILogger logger)
        {
            GeoImageMetaData? metaData = null;
            long startPosition = stream.Position;
            try
            {
                metaData = await Read(stream, spatialServices, logger);
            }
            catch (NotSupportedException)
            {
                // Unsupported coordinate systems are left to the caller;
                // we still want width/height + image type back.
            }
            if (metaData != null)
                return metaData;

            // The stream position is restored after a throw, since GetImageType and
            // GetImageSize read from that position.
            stream.Position = startPosition;
            // GetImageType restores the position, so GetImageSize starts from the same place.
            var imageType = GetImageType(stream);
            var imageSize = GetImageSize(stream, imageType, logger);
            return new GeoImageMetaData(imageType, null, MetaDataSource.None, imageSize, Wgs84Epsg, 8);
        }

        /// <summary>
        /// Any exception, including those from the header readers, is logged and becomes
        /// Size.Empty, and the finally block puts the stream back even after an early return. Gif,
        /// Unknown and JPEG on a non-file stream reach the System.Drawing branch, which runs only
        /// on Windows; elsewhere they also end as Size.Empty.
        /// </summary>
        public static Size GetImageSize(Stream stream, ImageType imageType, ILogger logger)
        {
            long initialPos = stream.Position;
            try
            {
                // Custom readers for TIFF, JPEG, BMP, and PNG that read image dimensions
                // straight from the file headers on every platform — no codec or GDI+ required.
                switch (imageType)
                {
                    // A TIFF lacking a width or height tag yields (0, 0), which equals Size.Empty.
                    case ImageType.Tiff:
                        var (tiffWidth, tiffHeight) = GetTiffImageSize(stream);
                        return new Size(tiffWidth, tiffHeight);

                    // The JPEG reader takes a FileStream, so the when clause sends other JPEG
                    // streams on to the System.Drawing branch.
                    case ImageType.Jpeg when stream is FileStream jpegFileStream:
                        var (jpegWidth, jpegHeight) = GetJpegImageSize(jpegFileStream);
                        return new Size(jpegWidth, jpegHeight);

                    case ImageType.Bmp:
                        var (bmpWidth, bmpHeight) = GetBmpImageSize(stream);
                        return new Size(bmpWidth, bmpHeight);

                    case ImageType.Png:
                        var (pngWidth, pngHeight) = GetPngImageSize(stream);
                        return new Size(pngWidth, pngHeight);
                }

                // Fall back to System.Drawing (Windows-only); other platforms use the header readers above.
                if (OperatingSystem.IsWindows())
                {
                    var image = System.Drawing.Image.FromStream(stream);
                    return new Size(image.Width, image.Height);
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to determine image width/height");
            }
            finally
            {
                stream.Position = initialPos;
            }

            return Size.Empty;
        }

        /// <summary>
        /// Reads from absolute offset 0, so the BMP must start the stream whatever its current
        /// position; the finally block restores that position.
        /// </summary>
        private static (int width, int height) GetBmpImageSize(Stream stream)
        {
            long initialPos = stream.Position;
            try
            {
                stream.Position = 0;
                // leaveOpen stops disposal of the reader from closing the caller's stream.
                using var br = new BinaryReader(stream, Encoding.ASCII, leaveOpen: true);

                // Verify BMP header ("BM" = 0x42 0x4D)
                if (br.ReadUInt16() != 0x4D42)
                    throw new InvalidDataException("Not a valid BMP file");

                // Offset 18 skips the 14-byte file header and the 4-byte info-header size; width
                // and height follow as little-endian Int32, matching BinaryReader's order.
                stream.Position = 18;
                int width = br.ReadInt32();
                int height = br.ReadInt32();

                // BMP height can be negative (top-down DIB); normalize to positive pixel count
                return (width, Math.Abs(height));
            }
            finally
            {
                stream.Position = initialPos;
            }
        }

        /// <summary>
        /// Relies on IHDR being the first chunk, as PNG requires, and reads from absolute offset 16
        /// whatever the current position; only a short read raises InvalidDataException.
        /// </summary>
        private static (int width, int height) GetPngImageSize(Stream stream)
        {
            long initialPos = stream.Position;
            try
            {
                // PNG: 8-byte signature, then IHDR chunk: length(4) + type "IHDR"(4) + width(4) + height(4)
                stream.Position = 16; // skip signature + length + chunk type
                // Example: bytes 00 00 02 80 00 00 01 E0 give width 640 and height 480.
                var dimensions = new byte[8];
                if (stream.Read(dimensions, 0, 8) != 8)
                    throw new InvalidDataException("Not a valid PNG file");

                // Big-endian 32-bit integers
                int width = (dimensions[0] << 24) | (dimensions[1] << 16) | (dimensions[2] << 8) | dimensions[3];
                int height = (dimensions[4] << 24) | (dimensions[5] << 16) | (dimensions[6] << 8) | dimensions[7];

                return (width, height);
            }
            finally
            {
                stream.Position = initialPos;
            }
        }

        /// <summary>
        /// Reads the header from the current position but seeks to the IFD offset from the start,
        /// so the stream must sit at offset 0 of the TIFF. Only the first IFD is scanned, and the
        /// loop stops as soon as both size tags have been seen. Returns (0, 0) when either tag is
        /// absent.
        /// </summary>
        private static (int width, int height) GetTiffImageSize(Stream stream)
        {
            long initialPos = stream.Position;

            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // TIFF Header (8 bytes):
            // - Bytes 0-1: Endianness (II = Little Endian, MM = Big Endian)
            // - Bytes 2-3: TIFF magic number (42)
            // - Bytes 4-7: Offset to first IFD (Image File Directory)
            ushort byteOrder = reader.ReadUInt16();
            // Any order mark other than "II" is treated as big-endian "MM".
            bool isLittleEndian = (byteOrder == 0x4949);

            // The magic number is read only to move past it.
            ReadUInt16(reader, isLittleEndian); // 42

            uint ifdOffset = ReadUInt32(reader, isLittleEndian);

            // IFD offsets are absolute from the start of the file.
            stream.Seek(ifdOffset, SeekOrigin.Begin);

            ushort entryCount = ReadUInt16(reader, isLittleEndian);
            int? width = null;
            int? height = null;

            for (int i = 0; i < entryCount; i++)
            {
                // Each IFD entry (12 bytes):
                // - Bytes 0-1: Tag ID
                // - Bytes 2-3: Data Type (1=Byte, 2=ASCII, 3=Short, 4=Long, 5=Rational,...)
                // - Bytes 4-7: Count
                // - Bytes 8-11: Value/Offset
                ushort tagId = ReadUInt16(reader, isLittleEndian);
                var dataType = (TiffTagDataTypes)ReadUInt16(reader, isLittleEndian);
                uint count = ReadUInt32(reader, isLittleEndian);
                uint value = ReadUInt32(reader, isLittleEndian); // Value (often the width/height)

                // In big-endian files a single Short is stored in the first two bytes of the 4-byte value field
                if (dataType == TiffTagDataTypes.Short && !isLittleEndian && count <= 1)
                {
                    // Take the upper half of the value read as a 32-bit integer
                    byte[] valueBytes = BitConverter.GetBytes(value);
                    // Example on a little-endian host: file bytes 01 F4 00 00 are read reversed as
                    // 0x01F40000; GetBytes gives 00 00 F4 01, and ToUInt16 at index 2 yields
                    // 0x01F4 = 500.
                    value = BitConverter.ToUInt16(valueBytes, 2);
                }

                // Width and height may be Short or Long; either way the inline value field holds
                // them, and the value is cast to int.
                if (tagId == 0x0100) // Tag 256 = Image Width
                    width = (int) value;
                else if (tagId == 0x0101) // Tag 257 = Image Length (Height)
                    height = (int) value;

                if (width.HasValue && height.HasValue)
                    break;
            }

            // Restore original stream position before returning
            stream.Position = initialPos;

            if (!width.HasValue || !height.HasValue)
            {
                return default;
            }

            return (width.Value, height.Value);
        }

        /// <summary>
        /// When the stream is a FileStream and a sidecar world file exists, it wins over any
        /// embedded GeoTIFF tags. Otherwise the first IFD is walked once to collect image size,
        /// bits per sample, pixel scale, the first tie point, GeoKeys and the GeoAsciiParams
        /// location, and the position is then restored. Bounds are produced only when both pixel
        /// scale and tie point are present; otherwise the result is null. UpdateSourceSrid may be
        /// called along the way, so the services' state can change even if a later step throws.
        /// </summary>
        private static async Task<GeoImageMetaData?> ReadTiffBoundingBox(Stream stream, ISpatialReferenceServices? spatialServices, ILogger logger)
        {
            if (stream is FileStream fsTiff)
            {
                // For an unrecognised stream this passes Unknown, so off Windows the world-file
                // reader cannot size the image and returns null.
                GeoImageMetaData? wf = await TryReadBoundingBoxFromWorldFile(fsTiff, GetImageType(stream), spatialServices, logger);
                if (wf != null)
                    return wf;
            }

            // Saved so the caller sees the stream unchanged after both the tag walk and the ASCII
            // read.
            long originalPosition = stream.Position;
            using var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true);

            // TIFF Header (8 bytes):
            // - Bytes 0-1: Endianness (II = Little Endian, MM = Big Endian)
            // - Bytes 2-3: TIFF magic number (42)
            // - Bytes 4-7: Offset to first IFD (Image File Directory)
            ushort byteOrder = reader.ReadUInt16();
            bool isLittleEndian = (byteOrder == 0x4949);

            ReadUInt16(reader, isLittleEndian); // standard 42 magic number

            uint ifdOffset = ReadUInt32(reader, isLittleEndian);
            stream.Seek(ifdOffset, SeekOrigin.Begin);

            ushort entryCount = ReadUInt16(reader, isLittleEndian);

            // Model tags
            double[]? modelPixelScale = null;
            double[]? modelTiePoint = null;
            // Width and height default to 0, so a missing size tag makes east equal west and south
            // equal north.
            int width = 0, height = 0;
            // 8 is kept when the BitsPerSample tag is absent.
            int bitsPerSample = 8;
            bool isProjectedCoordinateSystem = false;
            // Zero means the key was not present; both codes are later accepted as EPSG codes only
            // in the range 1 to 32766.
            ushort geographicCrsEpsgCode = 0;
            ushort projectedCrsEpsgCode = 0;
            // Kept until after the walk, so the citation slice from the GeoKey directory is known
            // whatever the entry order.
            uint? geoAsciiParamsOffset = null;
            uint geoAsciiParamsCount = 0;
            (uint offset, uint count)? pcsCitationSlice = null;

            for (int i = 0; i < entryCount; i++)
            {
                ushort tagId = ReadUInt16(reader, isLittleEndian);
                var dataType = (TiffTagDataTypes)ReadUInt16(reader, isLittleEndian);
                uint valueCount = ReadUInt32(reader, isLittleEndian);
                uint valueOffset = ReadUInt32(reader, isLittleEndian);

                // In big-endian files a single Short is stored in the first two bytes of the 4-byte value field
                if (dataType == TiffTagDataTypes.Short && !isLittleEndian && valueCount <= 1)
                {
                    // Take the upper half of the value read as a 32-bit integer
                    byte[] valueBytes = BitConverter.GetBytes(valueOffset);
                    // Same narrowing of a big-endian inline Short as in GetTiffImageSize.
                    valueOffset = BitConverter.ToUInt16(valueBytes, 2);
                }

                // Cases that follow an offset move the stream; the stream seeks back here after
                // the switch so the next 12-byte entry is read in sequence.
                long currentPosition = stream.Position;

                switch (tagId)
                {
                    case 0x0100: // Tag 256 = Image Width
                        width = (int) valueOffset;
                        break;
                    case 0x0101: // Tag 257 = Image Length (Height)
                        height = (int) valueOffset;
                        break;
                    case 0x0102: // Tag 258 = BitsPerSample
                        // Example: an RGB image has three Shorts stored elsewhere, so the value at
                        // the offset, e.g. 8, is read and only the first channel's width is kept.
                        // With two inline Shorts in a big-endian file, the first Short sits in the
                        // high half of the value read, hence the shift by 16.
                        if (valueCount > 2 && dataType == TiffTagDataTypes.Short)
                        {
                            // Values larger than 4 bytes point to an offset; read first value there
                            stream.Seek(valueOffset, SeekOrigin.Begin);
                            bitsPerSample = ReadUInt16(reader, isLittleEndian);
                        }
                        else
                        {
                            // Up to two Shorts fit inline in the entry, so the offset field holds
                            // the value itself; with two, the first Short is taken.
                            bitsPerSample = valueCount == 2 && dataType == TiffTagDataTypes.Short
                                ? (int) (isLittleEndian ? valueOffset & 0xFFFF : valueOffset >> 16)
                                : (int) valueOffset;
                        }
                        break;

                    case 0x830E: // Tag 33550: ModelPixelScale (scaleX, scaleY, scaleZ)
                    {
                        // Three doubles (24 bytes) never fit inline, so the value field is always
                        // an offset here.
                        stream.Seek(valueOffset, SeekOrigin.Begin);
                        modelPixelScale = new double[] { ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian) };
                        break;
                    }

                    case 0x8482: // Tag 33922: ModelTiePoint (I, J, K, X, Y, Z)
                    {
                        stream.Seek(valueOffset, SeekOrigin.Begin);

                        modelTiePoint = new double[] { ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian),
                                                       ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian), ReadDouble(reader, isLittleEndian) };
                        break;
                    }

                    case 0x87AF: // Tag 34735: GeoKeyDirectoryTag
                    {
                        if (valueCount > 1 && dataType == TiffTagDataTypes.Short)
                        {
                            // The directory header is read as the first entry and matches no key
                            stream.Seek(valueOffset, SeekOrigin.Begin);

                            // The directory is Shorts grouped in fours: a four-value header, then
                            // one (KeyID, TIFFTagLocation, Count, Value_Offset) per key, so
                            // valueCount / 4 iterations cover the header plus every key.
                            for (int k = 0; k < valueCount / 4; k++)
                            {
                                ushort keyId = ReadUInt16(reader, isLittleEndian);
                                ushort tiffTagLocation = ReadUInt16(reader, isLittleEndian);
                                ushort keyValueCount = ReadUInt16(reader, isLittleEndian);
                                ushort keyValueOffset = ReadUInt16(reader, isLittleEndian);

                                switch (keyId)
                                {
                                    // Key 1024 is the model type; any value other than 2
                                    // (geographic) counts as projected, and projected data cannot
                                    // be handled without spatial services.
                                    case 1024:
                                        isProjectedCoordinateSystem = (keyValueOffset != 2);
                                        if (isProjectedCoordinateSystem && spatialServices == null)
                                        {
                                            throw new NotSupportedException(StringResources.GeoImage_UnsupportedCoordinateSystemWgs84Message);
                                        }
                                        break;
                                    case 2048:
                                        // The (2048) GeographicTypeGeoKey: EPSG code of the geographic CRS
                                        geographicCrsEpsgCode = keyValueOffset;
                                        // Without services, SourceSrid is null so the first test
                                        // is true, and only 4326 or 32767 pass; e.g. 4269 throws.
                                        // With services, a code already equal to SourceSrid, or
                                        // 32767, is left alone; any other code, 4326 included, is
                                        // passed to UpdateSourceSrid.
                                        if (geographicCrsEpsgCode != spatialServices?.SourceSrid && geographicCrsEpsgCode != UserDefinedEpsg
                                            && (spatialServices != null || geographicCrsEpsgCode != Wgs84Epsg))
                                        {
                                            if (spatialServices == null)
                                            {
                                                throw new NotSupportedException(StringResources.GeoImage_UnsupportedCoordinateSystemMessage);
                                            }
                                            await spatialServices.UpdateSourceSrid(geographicCrsEpsgCode);
                                        }
                                        break;

                                    // GeoKey ids from 3072 are reserved for Projected Coordinate System (PCS) keys
                                    case 3072:
                                        // The (3072) ProjectedCSTypeGeoKey: EPSG code of the projected CRS
                                        projectedCrsEpsgCode = keyValueOffset;
                                        break;

                                    // The slice is kept only when the key points into
                                    // GeoAsciiParams; its Value_Offset is the start index and
                                    // Count the length within that block.
                                    case 3073:
                                        // The (3073) PCSCitationGeoKey: ASCII slice in GeoAsciiParamsTag (34737) describing the CRS.
                                        if (tiffTagLocation == 34737)
                                            pcsCitationSlice = (keyValueOffset, keyValueCount);
                                        break;
                                }
                            }
                        }

                        break;
                    }

                    case 0x85D8: // Tag 34264: ModelTransformation, not used
                        break;

                    case 0x87B1: // Tag 34737: GeoAsciiParamsTag
                        // Only the location and length are recorded here; the ASCII bytes are read
                        // once the walk is over.
                        geoAsciiParamsOffset = valueOffset;
                        geoAsciiParamsCount = valueCount;
                        break;
                }

                stream.Seek(currentPosition, SeekOrigin.Begin);
            }

            // Restore original stream position before returning
            stream.Position = originalPosition;

            string? sourceWkt = null;
            // WKT is extracted only when both the GeoAsciiParams tag and a PCS citation pointing
            // into it were found.
            if (geoAsciiParamsOffset.HasValue && pcsCitationSlice.HasValue && geoAsciiParamsCount > 0)
            {
                // The read is clamped to the bytes left in the stream; e.g. a block claiming 500
                // bytes at offset 9,900 of a 10,000-byte file reads 100, and an offset at or past
                // the end skips extraction.
                long availableBytes = stream.Length - geoAsciiParamsOffset.Value;
                if (availableBytes > 0)
                {
                    stream.Seek(geoAsciiParamsOffset.Value, SeekOrigin.Begin);
                    int asciiLength = (int) Math.Min(Math.Min(geoAsciiParamsCount, availableBytes), int.MaxValue);
                    byte[] asciiBuf = reader.ReadBytes(asciiLength);
                    // Restored again because this read happens after the earlier restore.
                    stream.Position = originalPosition;
                    sourceWkt = ExtractWktFromCitation(asciiBuf, pcsCitationSlice.Value.offset, pcsCitationSlice.Value.count);
                }
            }

            // Calculate boundaries if we have everything required
            if (modelPixelScale != null && modelTiePoint != null)
            {
                // TIFF uses top-left origin with Y-axis pointing downwards
                double west = modelTiePoint[3];
                double north = modelTiePoint[4];
                double scaleX = modelPixelScale[0];
                double scaleY = modelPixelScale[1];

                // Example: west 500,000, north 4,600,000, a scale of 30 by 30 and a 1,000 by 800
                // raster give east 530,000 and south 4,576,000; the Y scale is positive going
                // down, hence the subtraction.
                double east = west + (width * scaleX);
                double south = north - (height * scaleY);

                // Holds the untransformed box in the native CRS; it stays null for WGS 84,
                // user-defined or absent geographic codes on non-projected data.
                SourceCrsBounds? sourceBounds = null;

                // A transformation is needed for projected data or for a geographic CRS other than
                // WGS 84; codes 0 (key absent), 4326 and 32767 are taken as already in WGS 84
                // degrees.
                if (isProjectedCoordinateSystem || (geographicCrsEpsgCode != Wgs84Epsg && geographicCrsEpsgCode != UserDefinedEpsg && geographicCrsEpsgCode != 0))
                {
                    // Embedded WKT is used only for a user-defined projected CRS; an EPSG
                    // projected code goes through the services instead.
                    bool useWkt = projectedCrsEpsgCode == UserDefinedEpsg && !string.IsNullOrWhiteSpace(sourceWkt);

                    // A user-defined projection with no usable WKT leaves nothing to transform
                    // from, so it is rejected just like absent services.
                    if (spatialServices == null || (projectedCrsEpsgCode == UserDefinedEpsg && !useWkt))
                    {
                        throw new NotSupportedException("GeoTIFF coordinate system is unsupported");
                    }

                    sourceBounds = new SourceCrsBounds(west, south, east, north);

                    if (useWkt)
                    {
                        // ProjNet parses the WKT, and a result that is not a CoordinateSystem is
                        // rejected.
                        var sc = CoordinateSystemWktReader.Parse(sourceWkt!) as CoordinateSystem;
                        if (sc == null)
                        {
                            throw new NotSupportedException("Failed to parse embedded GeoTIFF WKT");
                        }

                        // DatumCorrection may replace the parsed system before the ProjNet
                        // transformation to the directory's WGS 84 is built.
                        sc = await DatumCorrection.ApplyAsync(spatialServices.Directory, sc, logger);

                        var factory = new CoordinateTransformationFactory();
                        var transform = factory.CreateFromCoordinateSystems(sc, SpatialReferenceDirectory.Wgs84);
                        (west, south, east, north) = TransformBoundsWithEdgeSampling(west, south, east, north, transform.MathTransform);
                    }
                    else
                    {
                        // The projected code takes precedence, and the geographic code is used
                        // only when no projected code in 1 to 32766 exists; this call comes after
                        // any UpdateSourceSrid made while reading key 2048.
                        if (projectedCrsEpsgCode > 0 && projectedCrsEpsgCode < UserDefinedEpsg)
                        {
                            await spatialServices.UpdateSourceSrid(projectedCrsEpsgCode);
                        }
                        else if (geographicCrsEpsgCode > 0 && geographicCrsEpsgCode < UserDefinedEpsg)
                        {
                            await spatialServices.UpdateSourceSrid(geographicCrsEpsgCode);
                        }

                        (west, south, east, north) = TransformBoundsWithEdgeSampling(west, south, east, north, spatialServices);
                    }
                }

                // Argument order is south, west, north, east, matching the world-file reader.
                var bounds = new GeographicExtent(south, west, north, east);

                // Expose the parsed CRS to callers. Prefer the embedded WKT when present;
                // otherwise fall back to the numeric SRID.
                bool useEmbeddedWkt = projectedCrsEpsgCode == UserDefinedEpsg && !string.IsNullOrWhiteSpace(sourceWkt);

                // Example: projected 32633 reports 32633; a user-defined projection with WKT
                // reports 32767; geographic 4269 alone reports 4269; no codes reports 4326.
                int sourceSrid = useEmbeddedWkt ? UserDefinedEpsg
                               : projectedCrsEpsgCode > 0 && projectedCrsEpsgCode < UserDefinedEpsg ? projectedCrsEpsgCode
                               : geographicCrsEpsgCode > 0 && geographicCrsEpsgCode < UserDefinedEpsg ? geographicCrsEpsgCode
                               : Wgs84Epsg;

                string? capturedWkt = useEmbeddedWkt ? sourceWkt : null;
                return new GeoImageMetaData(
                    ImageType.Tiff,
                    bounds,
                    MetaDataSource.Embedded,
                    new Size(width, height),
                    sourceSrid,
                    bitsPerSample)
                {
                    SourceBounds = sourceBounds,
                    SourceWkt = capturedWkt
                };
            }

            // Without a pixel scale and tie point there is no georeference; Read hands this null
            // to its caller, and TryRead then builds size-only metadata.
            return null;
        }

        /// <summary>
        /// Finds the world and projection files beside fs.Name, reads the six-line world file,
        /// sizes the image, computes corner coordinates, and transforms them to WGS 84 when a .prj
        /// names another CRS. Most failures to find, parse, size or validate return null;
        /// exceptions from reading the world file or from the header-size readers propagate.
        /// </summary>
        public static async Task<GeoImageMetaData?> TryReadBoundingBoxFromWorldFile(FileStream fs, ImageType imageType, ISpatialReferenceServices? spatialServices, ILogger logger)
        {
            string fileName = fs.Name;
            var (worldFile, projectionFile) = GetSidecarFiles(fileName);

            if (worldFile == null)
                return null;

            string[] worldFileLines = await File.ReadAllLinesAsync(worldFile);
            if (worldFileLines?.Length <= 5)
                return null;

            if (!double.TryParse(
                worldFileLines?[0],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double pixelWidthXMPU) ||
                !double.TryParse(
                worldFileLines?[3],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double pixelHeightYMPU) ||
                !double.TryParse(
                worldFileLines?[4],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double xUpperLeftCoord) ||
                !double.TryParse(
                worldFileLines?[5],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double yUpperLeftCoord))
            {
                return null;
            }

            long originalPos = fs.Position;
            int imageWidth = 0, imageHeight = 0;
            bool needsFallback = false;
            try
            {
                // System.Drawing is tried first on Windows; elsewhere, or if it throws, the
                // format-specific header readers are used.
                if (OperatingSystem.IsWindows())
                {
                    using var image = System.Drawing.Image.FromStream(fs);
                    // Rewinds at once because Image.FromStream has consumed the stream.
                    fs.Position = originalPos;
                    imageWidth = image.Width;
                    imageHeight = image.Height;
                }
                else
                {
                    needsFallback = true;
                }
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Failed to determine image width/height");
                needsFallback = true;
            }

            if (needsFallback)
            {
                // Rewound again in case a failed FromStream left the stream mid-file.
                fs.Position = originalPos;
                switch (imageType)
                {
                    case ImageType.Jpeg:
                        (imageWidth, imageHeight) = GetJpegImageSize(fs);
                        break;
                    case ImageType.Tiff:
                        (imageWidth, imageHeight) = GetTiffImageSize(fs);
                        break;
                    case ImageType.Bmp:
                        (imageWidth, imageHeight) = GetBmpImageSize(fs);
                        break;
                    case ImageType.Png:
                        (imageWidth, imageHeight) = GetPngImageSize(fs);
                        break;
                    // Gif and Unknown have no header reader here, so without System.Drawing the
                    // image cannot be sized and no metadata is produced.
                    default:
                        return null;
                }
            }

            // Example: upper-left (10.0, 50.0), pixel sizes 0.001 and -0.001, and 1,000 by 1,000
            // pixels give lower-right (11.0, 49.0).
            double xLowerRightCoord = xUpperLeftCoord + (imageWidth * pixelWidthXMPU);
            double yLowerRightCoord = yUpperLeftCoord + (imageHeight * pixelHeightYMPU);

            // Stays WGS 84 when no .prj exists, so a bare world file is taken to be in degrees.
            int sourceSrid = Wgs84Epsg;
            string[] sidecarFiles = [worldFile];

            string? sourceWkt = null;

            SourceCrsBounds? sourceBounds = null;

            if (projectionFile != null)
            {
                sidecarFiles = [worldFile, projectionFile];
                try
                {
                    string wkt = await File.ReadAllTextAsync(projectionFile);

                    if (CoordinateSystemWktReader.Parse(wkt) is CoordinateSystem cs)
                    {
                        // This AuthorityCode becomes the reported SRID even for WKT with no
                        // authority, in which case ProjNet's default code is reported.
                        sourceSrid = (int) cs.AuthorityCode;
                        // A WGS 84 .prj leaves the coordinates as they are; any other authority
                        // code keeps the WKT and the native box and requires a transformation.
                        if (cs.AuthorityCode != Wgs84Epsg)
                        {
                            sourceWkt = wkt;
                            // Takes west, south, east, north in the native CRS, captured before
                            // the corners are overwritten by the transformed values.
                            sourceBounds = new SourceCrsBounds(xUpperLeftCoord, yLowerRightCoord, xLowerRightCoord, yUpperLeftCoord);

                            if (spatialServices == null)
                            {
                                logger.LogWarning("Cannot transform bounds from {Crs} without spatial services", cs.Name);
                                // Unlike the GeoTIFF path, absent services here yield null instead
                                // of NotSupportedException.
                                return null;
                            }

                            cs = await DatumCorrection.ApplyAsync(spatialServices.Directory, cs, logger);

                            var factory = new CoordinateTransformationFactory();
                            var transform = factory.CreateFromCoordinateSystems(cs, SpatialReferenceDirectory.Wgs84);
                            (xUpperLeftCoord, yLowerRightCoord, xLowerRightCoord, yUpperLeftCoord) =
                                TransformBoundsWithEdgeSampling(xUpperLeftCoord, yLowerRightCoord, xLowerRightCoord, yUpperLeftCoord, transform.MathTransform);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any parse or transform error, including one from DatumCorrection, is logged
                    // and the whole sidecar result is discarded.
                    logger.LogWarning(ex, "Failed to parse projection file");
                    return null;
                }
            }

            // The check runs on the final, possibly transformed, coordinates, in the same south,
            // west, north, east order as the constructor.
            if (!GeographicExtent.AreValidCoordinates(yLowerRightCoord, xUpperLeftCoord, yUpperLeftCoord, xLowerRightCoord))
                return null;

            var box = new GeographicExtent(yLowerRightCoord, xUpperLeftCoord, yUpperLeftCoord, xLowerRightCoord);

            // BitsPerSample is fixed at 8, since none of the size readers used here report bit
            // depth.
            return new GeoImageMetaData(
                imageType,
                box,
                MetaDataSource.SidecarFile,
                new Size(imageWidth, imageHeight),
                sourceSrid,
                BitsPerSample: 8,
                SidecarFiles: sidecarFiles)
            {
                SourceBounds = sourceBounds,
                SourceWkt = sourceWkt
            };
        }

        /// <summary>
        /// Returns (null, null) when the path has no directory part, and either item is null when
        /// no match exists. Candidates share the image's base name with any extension; the
        /// projection file is the first whose extension ends in "prj", ignoring case. The world
        /// file is the first with a three-letter extension ending in 'w' whose first letter matches
        /// the image extension's, e.g. map.tif or map.tiff pairs with map.tfw, and photo.jpg pairs
        /// with photo.jgw.
        /// </summary>
        public static (string worldFile, string projectionFile) GetSidecarFiles(string imageFilePath)
        {
            string? dirPath = Path.GetDirectoryName(imageFilePath);
            if (dirPath == null)
            {
                return default;
            }

            string imageExtension = Path.GetExtension(imageFilePath).TrimStart('.');
            string fileName = Path.GetFileNameWithoutExtension(imageFilePath);

            string[] allFiles = Directory.GetFiles(dirPath, fileName + ".*");

            string projectionFile = allFiles.FirstOrDefault(f => Path.GetExtension(f)
                .ToLowerInvariant()
                .EndsWith("prj"));

            string worldFile = allFiles.FirstOrDefault(f =>
            {
                string ext = Path.GetExtension(f).ToLowerInvariant().TrimStart('.');
                return ext.Length == 3 && ext.Last() == 'w' && ext[0] == imageExtension.ToLowerInvariant()[0];
            });

            return (worldFile, projectionFile);
        }

        /// <summary>
        /// Always starts from offset 0 and, on success, leaves the stream just after the width it
        /// read. It walks marker segments that each begin with 0xFF and a marker byte; non-frame
        /// segments are skipped by their big-endian length, which counts its own two bytes, so an
        /// APP0 length of 16 skips 14 more bytes.
        /// </summary>
        public static (int width, int height) GetJpegImageSize(FileStream fileStream)
        {
            if (fileStream == null)
                throw new ArgumentNullException(nameof(fileStream));

            fileStream.Position = 0;
            using var br = new BinaryReader(fileStream, Encoding.ASCII, leaveOpen: true);

            // Verify JPEG header
            if (br.ReadUInt16() != 0xD8FF)
                throw new InvalidDataException("Not a valid JPEG file");

            // Read through the JPEG's internal data blocks/markers
            while (true)
            {
                if (br.ReadByte() != 0xFF)
                    throw new InvalidDataException("Invalid JPEG marker");

                byte marker = br.ReadByte();

                // SOF markers carry the image dimensions in the frame header.
                if (marker is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7 or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
                {
                    br.ReadUInt16(); // Skip length
                    br.ReadByte(); // Skip precision

                    // JPEG stores big-endian values; BinaryReader reads little-endian, so swap
                    ushort height = SwapEndian(br.ReadUInt16());
                    // The frame header stores height before width; e.g. bytes 01 E0 read
                    // little-endian as 0xE001 and swap to 480.
                    ushort width = SwapEndian(br.ReadUInt16());

                    return (width, height);
                }

                // If not a frame, skip the variable-length segment
                ushort segmentLength = SwapEndian(br.ReadUInt16());
                // A length below 2 cannot cover its own length field and would make the skip
                // negative.
                if (segmentLength < 2)
                    throw new InvalidDataException("Invalid segment length");

                fileStream.Seek(segmentLength - 2, SeekOrigin.Current);

                // Running past the end without a frame marker ends the loop with an error instead
                // of reading beyond the stream.
                if (fileStream.Position >= fileStream.Length)
                    throw new InvalidDataException("No SOF marker found in JPEG");
            }
        }

        /// <summary>
        /// Extracts the WKT from a slice of a GeoTIFF GeoAsciiParams block.
        /// Handles citations of the form
        ///   "PCS Name = ...|ESRI PE String = PROJCS[...]|"
        /// as well as raw WKT starting with PROJCS or GEOGCS.
        /// </summary>
        internal static string? ExtractWktFromCitation(byte[] asciiBuf, uint offset, uint count)
        {
            // Returns null when the slice starts at or past the end of the buffer or has zero
            // length.
            if (offset >= asciiBuf.Length || count == 0)
                return null;

            // The end is clamped to the buffer; e.g. offset 10 and count 200 over a 100-byte
            // buffer decode bytes 10 to 99.
            int end = (int) Math.Min(asciiBuf.Length, offset + count);
            // Trailing NULs, pipes and spaces are trimmed, since entries in this block end with
            // '|' and may be followed by NUL padding.
            string text = Encoding.ASCII.GetString(asciiBuf, (int) offset, end - (int) offset)
                .TrimEnd('\0', '|', ' ');

            int embedded = text.IndexOf("ESRI PE String = ", StringComparison.Ordinal);
            if (embedded >= 0)
            {
                // Everything after the marker up to the next pipe is taken; e.g. "PCS Name =
                // A|ESRI PE String = PROJCS[...]" yields "PROJCS[...]".
                string projWkt = text.Substring(embedded + "ESRI PE String = ".Length);
                int pipeIdx = projWkt.IndexOf('|');
                if (pipeIdx >= 0)
                    projWkt = projWkt.Substring(0, pipeIdx);
                return projWkt.Trim();
            }

            // Without the marker, the text is returned only if it already starts with PROJCS or
            // GEOGCS, ignoring case; any other citation gives null.
            var trimmed = text.TrimStart();
            if (trimmed.StartsWith("PROJCS", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("GEOGCS", StringComparison.OrdinalIgnoreCase))
                return trimmed;

            return null;
        }

        /// <summary>
        /// Example: 0x1234 becomes 0x3412; the cast drops the bits shifted past 16.
        /// </summary>
        private static ushort SwapEndian(ushort value)
        {
            return (ushort) ((value >> 8) | (value << 8));
        }

        /// <summary>
        /// Overload for EPSG-based transforms: passes the source rectangle and the services'
        /// Transform function to EdgeSampler.SampleEdges, so the result depends on the SRID the
        /// services currently hold.
        /// </summary>
        private static (double west, double south, double east, double north) TransformBoundsWithEdgeSampling(
            double srcWest, double srcSouth, double srcEast, double srcNorth, ISpatialReferenceServices spatialServices)
        {
            return EdgeSampler.SampleEdges(srcWest, srcSouth, srcEast, srcNorth, spatialServices.Transform);
        }

        /// <summary>
        /// Overload for WKT-derived transforms: wraps ProjNet's MathTransform.Transform(x, y) in a
        /// delegate of the same shape for EdgeSampler.
        /// </summary>
        private static (double west, double south, double east, double north) TransformBoundsWithEdgeSampling(
            double srcWest, double srcSouth, double srcEast, double srcNorth, MathTransform mathTransform)
        {
            return EdgeSampler.SampleEdges(srcWest, srcSouth, srcEast, srcNorth, (x, y) =>
            {
                var (wgs84X, wgs84Y) = mathTransform.Transform(x, y);
                return (wgs84X, wgs84Y);
            });
        }

        /// <summary>
        /// Reads raw bytes, reverses them for big-endian files, then decodes with BitConverter in
        /// host order, which gives the right value on a little-endian host; e.g. MM bytes 00 2A
        /// become 42. A short read at end of stream leaves too few bytes, and BitConverter throws.
        /// </summary>
        private static ushort ReadUInt16(BinaryReader reader, bool isLittleEndian)
        {
            byte[] bytes = reader.ReadBytes(2);
            if (!isLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToUInt16(bytes, 0);
        }

        /// <summary>
        /// Same pattern for 32-bit offsets and counts.
        /// </summary>
        private static uint ReadUInt32(BinaryReader reader, bool isLittleEndian)
        {
            byte[] bytes = reader.ReadBytes(4);
            if (!isLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }

        /// <summary>
        /// Same pattern for the 8-byte IEEE doubles in ModelPixelScale and ModelTiePoint.
        /// </summary>
        private static double ReadDouble(BinaryReader reader, bool isLittleEndian)
        {
            byte[] bytes = reader.ReadBytes(8);
            if (!isLittleEndian)
                Array.Reverse(bytes);
            return BitConverter.ToDouble(bytes, 0);
        }

        // Standard TIFF tag data types
        private enum TiffTagDataTypes
        {
            /// <summary>
            /// The codes match the field type read from bytes 2-3 of each IFD entry; the readers
            /// compare only against Short.
            /// </summary>
            None = 0,
            Byte = 1,
            Ascii = 2,
            Short = 3,      // 16-bit unsigned integer
            Long = 4,       // 32-bit unsigned integer
            Rational = 5,   // Two Longs: Fraction
            SByte = 6,
            Undefined = 7,
            SLong = 8,
            SRational = 9,
        };
    }
}
