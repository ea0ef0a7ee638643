/*
 * Opens a TIFF from a seekable stream through LibTiff, reads its size, sample layout and GeoTIFF
 * scale and tie-point tags once during Open, and then serves pixel reads and pixel/geographic
 * coordinate conversions from that cached metadata. Open must succeed before any other member is
 * used, because every read goes through the Tiff handle that Initialize creates. Eight-bit images
 * are decoded by LibTiff's RGBA reader. Sixteen-bit images are converted here by hand, walking
 * strips or tiles. Dispose releases the handle, and it also closes the stream when the reader was
 * given ownership of it.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Galsanex.Services.GeoTiff
{
    /// <summary>
    /// Reads pixel data from baseline and Cloud Optimized GeoTIFFs.
    /// Supports both tiled and striped organization, 8-bit and 16-bit samples.
    /// </summary>
    public sealed class TiffPixelReader : IDisposable
    {
        /// <summary>
        /// Only the RGB and RGBA path of the 16-bit conversion checks for this value. When any of
        /// the first three channels equals it, the pixel becomes fully transparent.
        /// </summary>
        private const ushort NoDataValue16Bit = UInt16.MaxValue; // 65535 = nodata per requirements

        /// <summary>
        /// This handle is null until Initialize succeeds and again after Dispose. Members use it
        /// with the null-forgiving operator, so calling them after Dispose fails with a null
        /// reference.
        /// </summary>
        private Tiff? _tiff;
        private bool _disposed;
        private readonly Stream _stream;
        /// <summary>
        /// When this is true, Dispose also disposes _stream. Otherwise the caller keeps
        /// responsibility for closing it.
        /// </summary>
        private readonly bool _ownsStream;

        /// <summary>Image width in pixels.</summary>
        public int Width { get; private set; }

        /// <summary>Image height in pixels.</summary>
        public int Height { get; private set; }

        /// <summary>Bits per sample (typically 8).</summary>
        public int BitsPerSample { get; private set; }

        /// <summary>Samples per pixel (1=gray, 3=RGB, 4=RGBA).</summary>
        public int SamplesPerPixel { get; private set; }

        /// <summary>Rows per internal strip.</summary>
        public int RowsPerStrip { get; private set; }

        /// <summary>Whether the TIFF uses tiled organization.</summary>
        public bool IsTiled { get; private set; }

        /// <summary>Number of strips (rows blocks) in the image.</summary>
        public int StripCount => IsTiled ? 0 : (Height + RowsPerStrip - 1) / RowsPerStrip;

        /// <summary>Photometric interpretation.</summary>
        public Photometric PhotometricInterpretation { get; private set; }

        /// <summary>Pixel scale (resolution) from GeoTIFF tags.</summary>
        public double[]? PixelScale { get; private set; }

        /// <summary>Tie point (origin) from GeoTIFF tags.</summary>
        public double[]? TiePoint { get; private set; }

        /// <summary>
        /// The constructor is private so that callers must go through Open, which always runs
        /// Initialize before returning an instance.
        /// </summary>
        private TiffPixelReader(Stream stream, bool ownsStream)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            _ownsStream = ownsStream;
        }

        /// <summary>
        /// Opens a TIFF from a stream.
        /// </summary>
        public static TiffPixelReader Open(Stream stream, bool ownsStream = false)
        {
            var reader = new TiffPixelReader(stream, ownsStream);
            reader.Initialize();
            return reader;
        }

        /// <summary>
        /// Reads the tags in a fixed order, because the later checks depend on Width, Height and
        /// BitsPerSample that were set earlier. Any failure throws out of Open, so a reader is
        /// never returned half-initialized.
        /// </summary>
        private void Initialize()
        {
            // Ensure custom GeoTIFF tags are registered with LibTiff before opening
            GeoTiffTagRegistration.EnsureRegistered();

            // The stream is rewound so that LibTiff reads the header from the start. This makes a
            // stream that cannot seek fail here.
            _stream.Position = 0;
            _tiff = Tiff.ClientOpen("input", "r", _stream, new TiffStream());

            if (_tiff == null)
            {
                throw new InvalidGeoTiffException("Failed to open TIFF file");
            }

            // Read basic TIFF information
            FieldValue[]? widthField = _tiff.GetField(TiffTag.IMAGEWIDTH);
            FieldValue[]? heightField = _tiff.GetField(TiffTag.IMAGELENGTH);

            if (widthField == null || heightField == null)
            {
                throw new InvalidGeoTiffException("TIFF is missing width or height tags");
            }

            Width = widthField[0].ToInt();
            Height = heightField[0].ToInt();

            if (Width <= 0 || Height <= 0)
            {
                throw new InvalidGeoTiffException($"TIFF has invalid image dimensions {Width}x{Height}");
            }

            FieldValue[]? bitsPerSampleField = _tiff.GetField(TiffTag.BITSPERSAMPLE);
            // A missing BITSPERSAMPLE tag is treated as 8 and a missing SAMPLESPERPIXEL tag as 1,
            // which are the TIFF defaults for single-channel 8-bit images.
            BitsPerSample = bitsPerSampleField != null ? bitsPerSampleField[0].ToInt() : 8;

            FieldValue[]? samplesField = _tiff.GetField(TiffTag.SAMPLESPERPIXEL);
            SamplesPerPixel = samplesField != null ? samplesField[0].ToInt() : 1;

            FieldValue[]? rowsPerStripField = _tiff.GetField(TiffTag.ROWSPERSTRIP);
            RowsPerStrip = rowsPerStripField != null ? rowsPerStripField[0].ToInt() : Height;
            // A missing, non-positive or oversized value collapses to a single strip that covers
            // the whole image. This keeps StripCount at least 1 and keeps its division from
            // dividing by zero. For example, a height of 500 with a value of 0 gives one strip of
            // 500 rows.
            if (RowsPerStrip <= 0 || RowsPerStrip > Height)
            {
                RowsPerStrip = Height;
            }

            FieldValue[]? photometricField = _tiff.GetField(TiffTag.PHOTOMETRIC);
            PhotometricInterpretation = photometricField != null
                ? (Photometric)photometricField[0].ToInt()
                : Photometric.MINISBLACK;

            // Check if tiled
            IsTiled = _tiff.IsTiled();

            // Validate supported formats
            if (BitsPerSample != 8 && BitsPerSample != 16)
            {
                throw new UnsupportedTiffFormatException($"Unsupported bits per sample: {BitsPerSample}",
                    bitsPerSample: BitsPerSample, samplesPerPixel: SamplesPerPixel);
            }

            // Only 1 to 4 samples are accepted, because the 16-bit conversion and the RGBA output
            // assume at most four channels per pixel.
            if (SamplesPerPixel < 1 || SamplesPerPixel > 4)
            {
                throw new UnsupportedTiffFormatException("Unsupported samples per pixel",
                    bitsPerSample: BitsPerSample, samplesPerPixel: SamplesPerPixel);
            }

            ReadGeoTiffTags();
        }

        /// <summary>
        /// Both tags are optional. If either is absent or too short, the matching property stays
        /// null, and PixelToGeo and GeoToPixel will then throw.
        /// </summary>
        private void ReadGeoTiffTags()
        {
            // ModelPixelScaleTag - format: ScaleX, ScaleY, ScaleZ
            FieldValue[]? scaleField = _tiff!.GetField(GeoTiffTagRegistration.ModelPixelScaleTag);
            if (scaleField != null && scaleField.Length >= 1)
            {
                double[]? scaleValues = scaleField[0].ToDoubleArray();
                // At least two values are required because the conversions read ScaleX from index
                // 0 and ScaleY from index 1. ScaleZ is kept but never used.
                if (scaleValues != null && scaleValues.Length >= 2)
                {
                    PixelScale = scaleValues; // [ScaleX, ScaleY, ScaleZ]
                }
            }

            // ModelTiePointTag - format: I, J, K, X, Y, Z where [X,Y,Z] is the tie point in model space
            FieldValue[]? tieField = _tiff.GetField(GeoTiffTagRegistration.ModelTiePointTag);
            // The doubles are taken from the field's second element, so a field with fewer than
            // two elements leaves TiePoint null.
            if (tieField != null && tieField.Length >= 2)
            {
                // ToDoubleArray() returns 6 doubles: [I, J, K, X, Y, Z]
                double[]? tieValues = tieField[1].ToDoubleArray();
                // Six values are required because the conversions read the pixel position from
                // indices 0 and 1 and the model X and Y from indices 3 and 4.
                if (tieValues != null && tieValues.Length >= 6)
                {
                    TiePoint = tieValues; // [I, J, K, X, Y, Z] where X=TiePoint[3], Y=TiePoint[4]
                }
            }
        }

        /// <summary>
        /// Converts pixel coordinates to geographic coordinates.
        /// </summary>
        public (double Longitude, double Latitude) PixelToGeo(double pixelX, double pixelY)
        {
            // Applies a north-up affine mapping anchored at the tie point; the Z components are
            // ignored. For example, with tie point (0,0,0,-10,50,0) and scale (0.01,0.01), pixel
            // (100,200) maps to longitude -10 + 100×0.01 = -9 and latitude 50 − 200×0.01 = 48.
            if (PixelScale == null || TiePoint == null)
            {
                throw new InvalidOperationException("GeoTIFF tags not available");
            }

            double tieX = TiePoint[0];     // Pixel column of tie point
            double tieY = TiePoint[1];     // Pixel row of tie point
            double tieGeoX = TiePoint[3];  // Model longitude
            double tieGeoY = TiePoint[4];  // Model latitude

            double scaleX = PixelScale[0];
            double scaleY = PixelScale[1];

            // For geographic CRS (North-up): Y increases upward, so lat decreases as pixelY increases
            double geoX = tieGeoX + (pixelX - tieX) * scaleX;
            double geoY = tieGeoY - (pixelY - tieY) * scaleY;

            return (geoX, geoY);
        }

        /// <summary>
        /// Converts geographic coordinates to pixel coordinates.
        /// </summary>
        public (double PixelX, double PixelY) GeoToPixel(double geoX, double geoY)
        {
            // This is the exact inverse of PixelToGeo. Using the same example, (-9,48) maps back
            // to pixel (100,200). The result is fractional and is not clamped, so points outside
            // the image give coordinates outside 0..Width and 0..Height.
            if (PixelScale == null || TiePoint == null)
            {
                throw new InvalidOperationException("GeoTIFF tags not available");
            }

            double tieX = TiePoint[0];     // Pixel column of tie point
            double tieY = TiePoint[1];     // Pixel row of tie point
            double tieGeoX = TiePoint[3];  // Model longitude
            double tieGeoY = TiePoint[4];  // Model latitude

            double scaleX = PixelScale[0];
            double scaleY = PixelScale[1];

            // For geographic CRS (North-up): Y increases upward, so lat decreases as pixelY increases
            double pixelX = tieX + (geoX - tieGeoX) / scaleX;
            double pixelY = tieY + (tieGeoY - geoY) / scaleY;

            return (pixelX, pixelY);
        }

        /// <summary>
        /// Reads the entire image as RGBA, converting from palette/grayscale as needed.
        /// Uses ReadRGBAImageOriented for proper handling of all color formats.
        /// </summary>
        public PixelBuffer ReadAllRgba()
        {
            // This check runs before any allocation. Because it caps Width×Height×4, the
            // Width×Height raster index below cannot overflow int either.
            EnsureBufferFits(Height, 4);

            // For 16-bit images, read raw pixel data directly and convert manually
            if (BitsPerSample == 16)
            {
                return ReadAllRgba16Bit();
            }

            // ReadRGBAImage returns pixels in ABGR format packed into an int32
            // Each pixel is 0xAABBGGRR where AA=alpha, BB=blue, GG=green, RR=red
            int[] raster = new int[Width * Height];

            // Read entire image with proper orientation
            // ORIENTATION_TOPLEFT = 1 (row 0 is top)
            bool success = _tiff!.ReadRGBAImageOriented(Width, Height, raster, Orientation.TOPLEFT);
            if (!success)
            {
                throw new InvalidGeoTiffException("Failed to read TIFF image data");
            }

            var buffer = new PixelBuffer(Width, Height, 4, 8);

            // Convert ABGR int32 to RGBA bytes
            Span<byte> pixelData = stackalloc byte[4];
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int abgr = raster[y * Width + x];
                    // Each byte is masked after the shift, so the sign extension on the alpha byte
                    // of a negative int is dropped. For example, 0xFF112233 gives R=0x33, G=0x22,
                    // B=0x11 and A=0xFF.
                    pixelData[0] = (byte)(abgr & 0xFF);         // R
                    pixelData[1] = (byte)((abgr >> 8) & 0xFF);  // G
                    pixelData[2] = (byte)((abgr >> 16) & 0xFF); // B
                    pixelData[3] = (byte)((abgr >> 24) & 0xFF); // A
                    buffer.SetPixel(x, y, pixelData);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Reads a 16-bit GeoTIFF and converts to 8-bit RGBA for web display.
        /// </summary>
        private PixelBuffer ReadAllRgba16Bit()
        {
            // For 16-bit, we need to read raw data directly and handle all sample formats manually
            // LibTiff's ReadRGBAImage doesn't properly convert 16-bit GRAY to RGBA

            PixelBuffer buffer = new PixelBuffer(Width, Height, 4, 8);
            // This 4-byte scratch span is shared by every pixel conversion.
            // Convert16BitPixelTo8Bit overwrites all four bytes before each SetPixel call.
            Span<byte> pixelData = stackalloc byte[4];

            // Read raw scanlines/tiles and manually convert
            if (IsTiled)
            {
                ReadAllRgba16BitTiled(buffer, pixelData);
            }
            else
            {
                ReadAllRgba16BitStriped(buffer, pixelData);
            }

            return buffer;
        }

        private void ReadAllRgba16BitStriped(PixelBuffer buffer, Span<byte> pixelData)
        {
            // One scanline buffer is reused for every row. Samples are assumed to be interleaved,
            // with two bytes per sample, at a stride of SamplesPerPixel×2 bytes.
            int scanlineSize = _tiff!.ScanlineSize();
            byte[] scanlineBuffer = new byte[scanlineSize];

            for (int y = 0; y < Height; y++)
            {
                if (!_tiff.ReadScanline(scanlineBuffer, y))
                {
                    throw new InvalidGeoTiffException($"Failed to read scanline {y}");
                }

                for (int x = 0; x < Width; x++)
                {
                    // For example, with three samples per pixel, pixel x=10 starts at byte 10×3×2
                    // = 60 of the scanline.
                    int srcOffset = x * SamplesPerPixel * 2; // 2 bytes per sample
                    Convert16BitPixelTo8Bit(scanlineBuffer, srcOffset, pixelData, 2);
                    buffer.SetPixel(x, y, pixelData);
                }
            }
        }

        /// <summary>
        /// Converts a 16-bit pixel to 8-bit RGBA for web display.
        /// Per requirements: 65535 (UInt16.MaxValue) = nodata = fully transparent.
        /// All other values are mapped to intensities for rendering.
        /// </summary>
        private void Convert16BitPixelTo8Bit(byte[] sourceBuffer, int srcOffset, Span<byte> pixelData, int bytesPerSample)
        {
            // Read the first sample(s)
            for (int s = 0; s < Math.Min(SamplesPerPixel, 3); s++)
            {
                // Each sample is saturated rather than scaled. A value from 0 to 255 passes
                // through unchanged, and any value from 256 to 65535 becomes 255. With two samples
                // per pixel, the second sample is written to index 1, but the grayscale branch
                // below then overwrites it.
                ushort value = BitConverter.ToUInt16(sourceBuffer, srcOffset + s * bytesPerSample);
                // Direct conversion: 65535 maps to 255, but will be made transparent if it's nodata
                pixelData[s] = (byte)Math.Min(255, (int)value);
            }

            // Channels are read again as raw 16-bit values, because the nodata test must compare
            // against 65535 before saturation. Any fourth sample is ignored, and alpha comes only
            // from this test.
            if (SamplesPerPixel >= 3)
            {
                // RGB or RGBA
                ushort r = BitConverter.ToUInt16(sourceBuffer, srcOffset);
                ushort g = BitConverter.ToUInt16(sourceBuffer, srcOffset + bytesPerSample);
                ushort b = BitConverter.ToUInt16(sourceBuffer, srcOffset + bytesPerSample * 2);

                // Check if this pixel is nodata per requirements (65535 in any channel = transparent)
                bool isNoData = (r == NoDataValue16Bit || g == NoDataValue16Bit || b == NoDataValue16Bit);

                pixelData[3] = isNoData ? (byte)0 : (byte)255;
            }
            else
            {
                // Grayscale or single-channel: gray is replicated into G and B, fully opaque
                pixelData[1] = pixelData[0];
                pixelData[2] = pixelData[0];
                pixelData[3] = 255;
            }
        }

        private void ReadAllRgba16BitTiled(PixelBuffer buffer, Span<byte> pixelData)
        {
            FieldValue[]? tileWidthField = _tiff!.GetField(TiffTag.TILEWIDTH);
            FieldValue[]? tileLengthField = _tiff.GetField(TiffTag.TILELENGTH);

            if (tileWidthField == null || tileLengthField == null)
            {
                throw new InvalidGeoTiffException("Tiled TIFF missing tile dimensions");
            }

            int tileWidth = tileWidthField[0].ToInt();
            int tileLength = tileLengthField[0].ToInt();
            if (tileWidth <= 0 || tileLength <= 0)
            {
                throw new InvalidGeoTiffException($"Tiled TIFF has invalid tile dimensions {tileWidth}x{tileLength}");
            }
            // One buffer of TileSize bytes is reused for every tile. Edge tiles are still decoded
            // at full tile size, which is why the source stride below uses tileWidth rather than
            // the clipped width.
            int tileSize = _tiff.TileSize();
            byte[] tileBuffer = new byte[tileSize];

            // This rounds up so that partial edge tiles are included. For example, a width of 1000
            // with 256-pixel tiles gives 4 tiles across, and the last one covers columns 768 to
            // 999.
            int tilesAcross = (Width + tileWidth - 1) / tileWidth;
            int tilesDown = (Height + tileLength - 1) / tileLength;

            for (int tileRow = 0; tileRow < tilesDown; tileRow++)
            {
                for (int tileCol = 0; tileCol < tilesAcross; tileCol++)
                {
                    // The index assumes tiles are numbered row-major, left to right and then top
                    // to bottom, which matches the single-plane tile order of the contiguous
                    // layout that the offset math assumes.
                    int tileIndex = tileRow * tilesAcross + tileCol;
                    int bytesRead = _tiff.ReadEncodedTile(tileIndex, tileBuffer, 0, tileSize);

                    if (bytesRead < 0)
                    {
                        throw new InvalidGeoTiffException($"Failed to read tile {tileIndex}");
                    }

                    int destX = tileCol * tileWidth;
                    int destY = tileRow * tileLength;

                    // Convert all pixels in this tile
                    for (int y = destY; y < destY + tileLength && y < Height; y++)
                    {
                        for (int x = destX; x < destX + tileWidth && x < Width; x++)
                        {
                            int dataRow = y - destY;
                            int dataCol = x - destX;
                            // For example, with 256-pixel-wide tiles and one sample per pixel,
                            // tile-local row 2, column 5 starts at (2×256+5)×1×2 = 1034.
                            int srcOffset = (dataRow * tileWidth + dataCol) * SamplesPerPixel * 2;

                            Convert16BitPixelTo8Bit(tileBuffer, srcOffset, pixelData, 2);
                            buffer.SetPixel(x, y, pixelData);
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Reads a specific strip and converts to a pixel buffer.
        /// Only valid for baseline (non-tiled) TIFFs.
        /// </summary>
        public PixelBuffer ReadStrip(int stripIndex)
        {
            if (IsTiled)
            {
                throw new NotSupportedException("Use ReadTile for tiled TIFFs");
            }

            if (BitsPerSample != 8)
            {
                throw new NotSupportedException($"ReadStrip requires 8-bit samples. Use ReadAllRgba() or ReadRows() for {BitsPerSample}-bit TIFFs.");
            }

            // Strips cover RowsPerStrip rows each, and the last strip may be shorter. For example,
            // a height of 1000 with 64 rows per strip gives 16 strips, and the final strip holds
            // 40 rows.
            if (stripIndex < 0 || stripIndex >= StripCount)
            {
                throw new ArgumentOutOfRangeException(nameof(stripIndex));
            }

            int startRow = stripIndex * RowsPerStrip;
            int stripHeight = Math.Min(RowsPerStrip, Height - startRow);

            EnsureBufferFits(stripHeight, SamplesPerPixel);

            // The output keeps the source sample count and bit depth, so no RGBA conversion
            // happens here. The caller gets the strip's samples as stored, for example one byte
            // per gray pixel.
            var buffer = new PixelBuffer(Width, stripHeight, SamplesPerPixel, BitsPerSample);

            int stripBufferSize = _tiff!.StripSize();
            byte[] stripData = new byte[stripBufferSize];

            int bytesRead = _tiff.ReadEncodedStrip(stripIndex, stripData, 0, stripBufferSize);
            if (bytesRead <= 0)
            {
                throw new InvalidGeoTiffException($"Failed to read strip {stripIndex}");
            }

            // Copy data into our buffer (only valid for 8-bit formats)
            int rowBytes = Width * SamplesPerPixel * (BitsPerSample / 8);
            for (int row = 0; row < stripHeight; row++)
            {
                int srcOffset = row * rowBytes;
                // A row is copied only when all of its bytes were decoded. Rows past a short read
                // are left untouched in the new buffer.
                if (srcOffset + rowBytes <= bytesRead)
                {
                    buffer.SetRow(row, stripData, srcOffset, Width);
                }
            }

            return buffer;
        }

        /// <summary>
        /// Reads rows directly as RGBA using ReadRGBAImage with orientation.
        /// </summary>
        public PixelBuffer ReadRows(int startRow, int rowCount)
        {
            if (startRow < 0 || startRow >= Height)
            {
                throw new ArgumentOutOfRangeException(nameof(startRow));
            }

            // The row count is clamped so that a request running past the bottom edge returns only
            // the remaining rows. For example, rows 990 to 1009 of a 1000-row image return 10
            // rows.
            rowCount = Math.Min(rowCount, Height - startRow);

            // The check uses the full Height rather than rowCount, because the method decodes the
            // entire image into the raster and then copies out only the requested rows. Each call
            // therefore costs as much as a full-image read.
            EnsureBufferFits(Height, 4);

            // ReadRGBAImage returns pixels in ABGR format packed into an int32
            int[] raster = new int[Width * Height];
            bool success = _tiff!.ReadRGBAImageOriented(Width, Height, raster, Orientation.TOPLEFT);
            if (!success)
            {
                throw new InvalidGeoTiffException("Failed to read TIFF image data");
            }

            var buffer = new PixelBuffer(Width, rowCount, 4, 8);

            // Extract the requested rows and convert ABGR to RGBA
            Span<byte> pixelData = stackalloc byte[4];
            for (int y = 0; y < rowCount; y++)
            {
                int srcY = startRow + y;
                for (int x = 0; x < Width; x++)
                {
                    int abgr = raster[srcY * Width + x];
                    pixelData[0] = (byte)(abgr & 0xFF);         // R
                    pixelData[1] = (byte)((abgr >> 8) & 0xFF);  // G
                    pixelData[2] = (byte)((abgr >> 16) & 0xFF); // B
                    pixelData[3] = (byte)((abgr >> 24) & 0xFF); // A
                    buffer.SetPixel(x, y, pixelData);
                }
            }

            return buffer;
        }

        private void EnsureBufferFits(int rows, int samplesPerPixel)
        {
            // The product is computed in long so that large dimensions cannot wrap around to a
            // small or negative int. For example, 40000×20000×4 is 3.2 billion, which exceeds
            // Array.MaxLength and throws.
            if ((long)Width * rows * samplesPerPixel > Array.MaxLength)
            {
                throw new InvalidGeoTiffException($"Image region {Width}x{rows} is too large to read into memory");
            }
        }

        /// <summary>
        /// Dispose can be called more than once, because the _disposed flag turns repeat calls into
        /// no-ops.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            _tiff?.Dispose();
            _tiff = null;

            if (_ownsStream)
            {
                _stream?.Dispose();
            }
        }
    }
}
