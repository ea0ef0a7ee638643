using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Mapbox.Vector.Tile;

namespace Galsanex.Map;

/// <summary>
/// Provides methods for reading and parsing Mapbox vector tile data from streams or byte arrays.
/// </summary>
/// <remarks>The VectorTileReader class supports both standard and gzipped vector tile formats, allowing seamless
/// parsing of tile data regardless of compression. It is suitable for applications that process geospatial vector tiles
/// using the Mapbox Vector Tile specification.</remarks>
public static class VectorTileReader
{
    /// <summary>
    /// Accepts raw or gzip-compressed tile bytes; both streams are disposed once parsing returns,
    /// so the parser must read the whole tile before then.
    /// </summary>
    public static List<VectorTileLayer> ReadTileData(byte[] data)
    {
        using var memoryStream = new MemoryStream(data);
        // The stream returned may be the memory stream itself, which is then disposed twice, which
        // is harmless for a MemoryStream.
        using var stream = UnzipStream(memoryStream);
        return VectorTileParser.Parse(stream);
    }

    /// <summary>
    /// Unzips the stream if it is gzipped; otherwise returns it unchanged.
    /// </summary>
    public static Stream UnzipStream(Stream stream)
    {
        if (IsGZipped(stream))
        {
            // The GZipStream owns the source stream and disposes it along with itself.
            return new GZipStream(stream, CompressionMode.Decompress);
        }

        return stream;
    }

    private static bool IsGZipped(Stream stream)
    {
        return IsZipped(stream, 3, "1F-8B-08");
    }

    /// <summary>
    /// Requires a seekable stream positioned at the start, because Length is read and the position
    /// is reset to zero only on a full match of the read.
    /// </summary>
    private static bool IsZipped(Stream stream, int signatureSize = 4, string expectedSignature = "50-4B-03-04")
    {
        if (stream.Length < signatureSize)
        {
            return false;
        }

        Span<byte> signature = stackalloc byte[signatureSize];
        // A short read leaves the stream advanced and unrewound, so callers should not reuse it
        // after false.
        int nBytesRead = stream.Read(signature);

        if (nBytesRead < signatureSize)
        {
            return false;
        }

        //Rewinding to the start
        stream.Seek(0, SeekOrigin.Begin);

        // BitConverter formats as upper-case hex pairs joined by dashes, so the expected signature
        // must use that exact form.
        string actualSignature = BitConverter.ToString(signature.ToArray());

        return actualSignature == expectedSignature;
    }
}
