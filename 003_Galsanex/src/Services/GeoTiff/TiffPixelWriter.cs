/*
 * Creates a new 8-bit, strip-organized, deflate-compressed TIFF on a caller-supplied stream and
 * tags it as a WGS84 geographic raster whose pixel grid spans the given north, south, east and
 * west bounds. Create validates the arguments and writes every header and GeoTIFF tag before any
 * pixel data is accepted. Callers then either push strips in order through WriteStrip, which
 * tracks the next strip index itself, or push rows through WriteScanline. Complete writes the
 * directory exactly once, and Dispose calls it automatically, so an image is finalized even
 * without an explicit Complete.
 */
using BitMiracle.LibTiff.Classic;
using System;
using System.IO;

namespace Galsanex.Services.GeoTiff
{
    /// <summary>
    /// Writes pixel data to GeoTIFF format with WGS84 georeferencing.
    /// Always writes 8-bit samples.
    /// </summary>
    public sealed class TiffPixelWriter : IDisposable
    {
        private Tiff? _tiff;
        private bool _disposed;
        private bool _completed;
        private readonly Stream _stream;
        /// <summary>
        /// This is the index of the next strip that WriteStrip expects. It only increases after a
        /// successful write, so strips must arrive top to bottom.
        /// </summary>
        private int _currentStrip;

        /// <summary>Image width in pixels.</summary>
        public int Width { get; }

        /// <summary>Image height in pixels.</summary>
        public int Height { get; }

        /// <summary>Bits per sample (always 8 for output).</summary>
        public int BitsPerSample { get; } = 8;

        /// <summary>Samples per pixel (1 to 4).</summary>
        public int SamplesPerPixel { get; }

        /// <summary>Rows per strip.</summary>
        public int RowsPerStrip { get; }

        /// <summary>North bound in decimal degrees (WGS84).</summary>
        public double North { get; }

        /// <summary>South bound in decimal degrees (WGS84).</summary>
        public double South { get; }

        /// <summary>East bound in decimal degrees (WGS84).</summary>
        public double East { get; }

        /// <summary>West bound in decimal degrees (WGS84).</summary>
        public double West { get; }

        private TiffPixelWriter(Stream stream, int width, int height, int samplesPerPixel, int rowsPerStrip,
            double north, double south, double east, double west)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            Width = width;
            Height = height;
            SamplesPerPixel = samplesPerPixel;
            RowsPerStrip = rowsPerStrip;
            North = north;
            South = south;
            East = east;
            West = west;
        }

        /// <summary>
        /// Creates a new GeoTIFF writer with WGS84 georeferencing.
        /// </summary>
        public static TiffPixelWriter Create(Stream stream, int width, int height, int samplesPerPixel,
            double north, double south, double east, double west, int rowsPerStrip = 64)
        {
            // The dimensions and sample count are checked before anything is written, so an
            // invalid call leaves the stream untouched. The bounds and rowsPerStrip are taken as
            // given.
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
            if (samplesPerPixel < 1 || samplesPerPixel > 4)
                throw new ArgumentOutOfRangeException(nameof(samplesPerPixel));

            var writer = new TiffPixelWriter(stream, width, height, samplesPerPixel, rowsPerStrip,
                north, south, east, west);
            writer.Initialize();
            return writer;
        }

        private void Initialize()
        {
            // Ensure custom GeoTIFF tags are registered with LibTiff before opening
            GeoTiffTagRegistration.EnsureRegistered();

            // All tags are set right after opening, because LibTiff needs the image layout fixed
            // before any strip or scanline can be encoded.
            _tiff = Tiff.ClientOpen("output", "w", _stream, new TiffStream());

            if (_tiff == null)
            {
                throw new InvalidGeoTiffException("Failed to create output TIFF file");
            }

            // Write basic TIFF structure
            _tiff.SetField(TiffTag.IMAGEWIDTH, Width);
            _tiff.SetField(TiffTag.IMAGELENGTH, Height);
            _tiff.SetField(TiffTag.BITSPERSAMPLE, BitsPerSample);
            _tiff.SetField(TiffTag.SAMPLESPERPIXEL, SamplesPerPixel);
            _tiff.SetField(TiffTag.ROWSPERSTRIP, RowsPerStrip);
            _tiff.SetField(TiffTag.COMPRESSION, Compression.DEFLATE);
            // The horizontal predictor stores differences between neighboring samples, which
            // usually makes deflate compress smooth imagery better.
            _tiff.SetField(TiffTag.PREDICTOR, Predictor.HORIZONTAL);

            // Planar configuration
            _tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);

            // Orientation
            _tiff.SetField(TiffTag.ORIENTATION, Orientation.TOPLEFT);

            // Photometric interpretation
            // For RGB/RGBA: 2 = RGB
            // For single-channel: 1 = BlackIsZero
            switch (SamplesPerPixel)
            {
                // Two-sample and four-sample layouts mark their last sample as unassociated alpha,
                // so readers treat it as transparency rather than as an extra color channel.
                case 1:
                    _tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    break;
                case 2:
                    _tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                    // For gray + alpha, indicate that 2nd sample is unassociated alpha
                    _tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
                    break;
                case 3:
                    _tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    break;
                case 4:
                    _tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB);
                    // For RGBA, indicate that 4th sample is unassociated alpha
                    _tiff.SetField(TiffTag.EXTRASAMPLES, 1, new short[] { (short)ExtraSample.UNASSALPHA });
                    break;
            }

            // Write GeoTIFF tags with WGS84 configuration
            WriteWgs84GeoTiffTags();

            _currentStrip = 0;
        }

        private void WriteWgs84GeoTiffTags()
        {
            // Calculate pixel scale: resolution in degrees per pixel
            double scaleX = (East - West) / Width;
            double scaleY = (North - South) / Height;

            // ModelPixelScaleTag (33550): [ScaleX, ScaleY, ScaleZ]
            // For geographic CRS: scale units are degrees, so we specify 3 doubles
            double[] scale = { scaleX, scaleY, 0.0 };
            _tiff!.SetField(GeoTiffTagRegistration.ModelPixelScaleTag, scale);

            // ModelTiePointTag (33922): [I, J, K, X, Y, Z]
            // Tie point maps raster pixel (0,0) to model space X, Y, Z
            // We set the top-left corner (0,0) to (0, 0, 0, West, North, 0)
            // Writing 6 doubles so ToDoubleArray() returns the full set on read
            double[] tiePoint = { 0.0, 0.0, 0.0, West, North, 0.0 };
            _tiff.SetField(GeoTiffTagRegistration.ModelTiePointTag, 6, tiePoint);

            // GeoKeyDirectoryTag (34735) - minimal WGS84 geographic CRS definition
            // Header: KeyDirectoryVersion=1, KeyRevision=1, MinorRevision=0, NumKeys=3
            ushort[] keyDirectory = {
                1,      // KeyDirectoryVersion
                1,      // KeyRevision
                0,      // MinorRevision
                3,      // NumKeys

                // Key 1: GTModelTypeGeoKey = ModelTypeGeographic (2)
                1024, 0, 1, 2,

                // Key 2: GTRasterTypeGeoKey = RasterPixelIsArea (1)
                1025, 0, 1, 1,

                // Key 3: GeographicTypeGeoKey = WGS84 (4326)
                2048, 0, 1, 4326
            };
            _tiff.SetField(GeoTiffTagRegistration.GeoKeyDirectoryTag, keyDirectory.Length, keyDirectory);
        }

        /// <summary>
        /// Writes a strip of pixel data.
        /// </summary>
        public void WriteStrip(PixelBuffer buffer)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (buffer.Width != Width)
                throw new ArgumentException($"Buffer width {buffer.Width} doesn't match image width {Width}");
            if (buffer.SamplesPerPixel != SamplesPerPixel)
                throw new ArgumentException($"Buffer samples per pixel {buffer.SamplesPerPixel} doesn't match {SamplesPerPixel}");

            // The expected height follows from the current strip index. For example, a height of
            // 150 with 64 rows per strip expects 64, 64 and then 22 rows. Once all strips are
            // written, the expected height becomes negative, so a further call always throws.
            int stripHeight = Math.Min(RowsPerStrip, Height - (_currentStrip * RowsPerStrip));
            if (buffer.Height != stripHeight)
                throw new ArgumentException($"Buffer height {buffer.Height} doesn't match expected {stripHeight}");

            // The buffer's bytes are handed to the encoder whole, and the strip index advances
            // only after a successful encode.
            byte[] pixelData = buffer.ToBytes();
            int result = _tiff!.WriteEncodedStrip(_currentStrip, pixelData, pixelData.Length);

            if (result < 0)
            {
                throw new InvalidGeoTiffException($"Failed to write strip {_currentStrip}");
            }

            _currentStrip++;
        }

        /// <summary>
        /// Writes a single row using scanline API.
        /// </summary>
        public void WriteScanline(byte[] rowData, int rowIndex)
        {
            if (rowData == null) throw new ArgumentNullException(nameof(rowData));

            // Each row must be exactly Width×SamplesPerPixel bytes. For example, a 256-pixel RGBA
            // row is 1024 bytes. This method does not track _currentStrip.
            int expectedLength = Width * SamplesPerPixel * (BitsPerSample / 8);
            if (rowData.Length != expectedLength)
                throw new ArgumentException($"Row data length {rowData.Length} doesn't match expected {expectedLength}");

            if (!_tiff!.WriteScanline(rowData, rowIndex))
            {
                throw new InvalidGeoTiffException($"Failed to write scanline {rowIndex}");
            }
        }

        /// <summary>
        /// Finalizes the TIFF file.
        /// </summary>
        public void Complete()
        {
            // This does nothing before initialization or after it has already run, so Dispose can
            // call it unconditionally. The directory is written before the flush so that the tags
            // reach the stream.
            if (_tiff == null || _completed) return;

            _completed = true;
            _tiff.WriteDirectory();
            _tiff.Flush();
        }

        public void Dispose()
        {
            if (_disposed) return;

            _disposed = true;
            // Completing before disposing the handle ensures the directory is written even when a
            // caller only disposes the writer.
            Complete();
            _tiff?.Dispose();
            _tiff = null;
        }
    }
}
