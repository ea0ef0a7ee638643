using DorneBex.Core.IO;

namespace Galsanex.Services.Pdf;

public static class GeoPdfDetector
{
    // PDF data is usually Flate-compressed, but the Viewport entry ("/VP" followed by "<<")
    // and Measure entry ("/Measure" dictionary name) live in uncompressed page/catalog
    // dictionaries, so the names appear as raw ASCII
    private const int ChunkSize = 65536;

    public static async Task<bool> IsGeospatialPdfAsync(FilePath pdfFile, CancellationToken cancellationToken = default)
    {
        try
        {
            // FileShare.Read lets other readers keep the file open while it is scanned.
            await using (var stream = new FileStream(pdfFile.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bool hasViewport = false, hasMeasure = false;

                // Carry the tail of the previous chunk across reads so markers spanning the
                // chunk boundary are not missed. Length accounts for the carried bytes and
                // the bytes just read
                int overlap = Math.Max(ViewportMarker.Length, MeasureMarker.Length) - 1;
                // The buffer has room for the carried tail plus a full chunk, so each read writes
                // after the carried bytes.
                var buffer = new byte[ChunkSize + overlap];
                int carried = 0;
                int read;
                while ((read = await stream.ReadAsync(buffer.AsMemory(carried, ChunkSize), cancellationToken).ConfigureAwait(false)) > 0)
                {
                    var valid = carried + read;
                    // Each marker only needs to be seen once anywhere in the file; both must be
                    // present for a true result.
                    hasViewport = hasViewport || Contains(buffer, valid, ViewportMarker);
                    hasMeasure = hasMeasure || Contains(buffer, valid, MeasureMarker);
                    if (hasViewport && hasMeasure)
                    {
                        return true;
                    }

                    // For a short first read, fewer bytes than the overlap may be valid, so the
                    // carry is limited to what was actually read.
                    carried = Math.Min(overlap, valid);
                    Array.Copy(buffer, valid - carried, buffer, 0, carried);
                }
                return false;
            }
        }
        catch (IOException)
        {
            // Unreadable/locked file: treat as non-geo so it still opens as a plain PDF
            return false;
        }
    }

    private static bool Contains(byte[] buffer, int length, byte[] marker)
    {
        // When length is shorter than the marker, the loop does not run and the result is false.
        for (int i = 0; i <= length - marker.Length; i++)
        {
            int match = 0;
            while (match < marker.Length && buffer[i + match] == marker[match])
            {
                match++;
            }
            if (match == marker.Length)
            {
                return true;
            }
        }
        return false;
    }

    private static readonly byte[] ViewportMarker = "/VP"u8.ToArray();
    private static readonly byte[] MeasureMarker = "/Measure"u8.ToArray();
}
