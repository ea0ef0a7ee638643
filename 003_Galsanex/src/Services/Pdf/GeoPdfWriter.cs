/*
 * Builds a minimal PDF 1.7 file by hand. The image is decoded with SkiaSharp, re-encoded as JPEG
 * and embedded as a DCT-compressed image XObject. The page's viewport has a GEO measure that maps
 * its unit square onto the extent's corners. The five objects are built in memory in object-number
 * order and written one after another while their byte offsets are recorded. Those offsets then
 * form the cross-reference table that the trailer points to.
 */
using System.Globalization;
using System.Text;
using DorneBex.Core.IO;
using Galsanex.Storage;
using SkiaSharp;

namespace Galsanex.Services.Pdf;

/// <summary>
/// Writes an image as a one-page geospatial PDF: the page shows the image (one point per pixel) and
/// its viewport carries a geographic measure (WGS84) that places the page corners on the extent.
/// </summary>
public static class GeoPdfWriter
{
    private const string Wgs84Wkt =
        "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

    /// <summary>
    /// Returns false when the image can't be decoded.
    /// </summary>
    public static async Task<bool> WriteImageAsync(FilePath image, GeographicExtent extent, FilePath outputPdf)
    {
        byte[] jpeg;
        int width, height;
        // Decoding happens before the output file is created, so an undecodable image leaves no
        // file behind.
        using (var bitmap = SKBitmap.Decode((string)image))
        {
            if (bitmap == null)
            {
                return false;
            }

            width = bitmap.Width;
            height = bitmap.Height;
            using var data = bitmap.Encode(SKEncodedImageFormat.Jpeg, 90);
            jpeg = data.ToArray();
        }

        // The round-trip format with invariant culture keeps a dot as the decimal separator and
        // loses no precision, so 51.5 stays "51.5" in any locale.
        string N(double value) => value.ToString("R", CultureInfo.InvariantCulture);
        // Scales the unit-square image to fill the page: a 1024×768 image is drawn with the matrix
        // 1024 0 0 768 0 0.
        var content = $"q {width} 0 0 {height} 0 0 cm /Im0 Do Q";
        // Page corners bottom-left, top-left, top-right, bottom-right as latitude/longitude pairs.
        var corners = $"{N(extent.South)} {N(extent.West)} {N(extent.North)} {N(extent.West)} {N(extent.North)} {N(extent.East)} {N(extent.South)} {N(extent.East)}";
        var objects = new List<byte[]>
        {
            Ascii("<< /Type /Catalog /Pages 2 0 R >>"),
            Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"),
            Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {width} {height}] /Resources << /XObject << /Im0 4 0 R >> >> /Contents 5 0 R " +
                  $"/VP [<< /Type /Viewport /BBox [0 0 {width} {height}] /Measure << /Type /Measure /Subtype /GEO /Bounds [0 0 0 1 1 1 1 0] " +
                  $"/GCS << /Type /GEOGCS /EPSG 4326 /WKT ({Wgs84Wkt}) >> /GPTS [{corners}] /LPTS [0 0 0 1 1 1 1 0] >> >>] >>"),
            Stream($"<< /Type /XObject /Subtype /Image /Width {width} /Height {height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>", jpeg),
            Stream($"<< /Length {content.Length} >>", Ascii(content))
        };

        await using var output = File.Create((string)outputPdf);
        var offsets = new List<long>();
        await output.WriteAsync(Ascii("%PDF-1.7\n"));
        for (var i = 0; i < objects.Count; i++)
        {
            // The offset is recorded before the object header, so each xref entry points at "n 0
            // obj"; the first object starts at offset 9, right after the 9-byte header line, which
            // gives the entry 0000000009.
            offsets.Add(output.Position);
            await output.WriteAsync(Ascii($"{i + 1} 0 obj\n"));
            await output.WriteAsync(objects[i]);
            await output.WriteAsync(Ascii("\nendobj\n"));
        }

        var xref = output.Position;
        // Entry 0 is the required head of the free list, so the count and /Size are the object
        // count plus one, 6 for these five objects.
        var trailer = new StringBuilder($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
        {
            trailer.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        }

        trailer.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        await output.WriteAsync(Ascii(trailer.ToString()));
        return true;
    }

    private static byte[] Ascii(string text) => Encoding.ASCII.GetBytes(text);

    private static byte[] Stream(string dictionary, byte[] data) =>
        Ascii(dictionary + "\nstream\n").Concat(data).Concat(Ascii("\nendstream")).ToArray();
}
