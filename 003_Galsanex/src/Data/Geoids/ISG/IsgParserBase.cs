using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Galsanex.Utils;

namespace Galsanex.Data.Geoids.ISG;

/// <summary>
/// Abstract class used to parse ISG geoid files.  Extend this class to create a parser for specific ISG versions.  
/// Once extended, the version needs to be added to the <see cref="IsgUtils.IsgVersions"/> collection and the <see cref="IsgUtils._parsers"/> cache 
/// should be updated when using <see cref="IsgUtils.GetParser"/>.
/// </summary>
internal abstract class IsgParserBase : IIsgParser
{
    private const double SubGeoidOverlappingAmount = 0.05; // 5% overlap

    // ReSharper disable once InconsistentNaming
    protected string GeoidFilePath;
    protected IsgGeoid Geoid;
    protected readonly IsgGeoidCache Cache = new();
    protected Encoding Encoding;

    public abstract Version IsgVersion { get; }
    protected ILogger Logger { get; }

    internal IsgParserBase(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger(GetType());
    }

    /// <summary>
    /// Parses an ISG file.
    /// </summary>
    /// <param name="geoidFilePath">File path of the geoid</param>
    /// <returns>Parsed geoid</returns>
    /// <exception cref="InvalidOperationException">Thrown if the geoid file contains no data</exception>
    public async Task<IsgGeoid> ParseAsync(string geoidFilePath)
    {
        GeoidFilePath = geoidFilePath;
        Geoid = new IsgGeoid { IsgVersion = IsgVersion };

        using (var stream = File.OpenText(GeoidFilePath))
        {
            string? lineData;

            // First, get to the `begin_of_head` line.
            while ((lineData = await stream.ReadLineAsync()) != null && !lineData.StartsWith("begin_of_head"))
            {
                ParseCommentLine(lineData);
            }

            // Second, get to the `end_of_head` line.
            while ((lineData = await stream.ReadLineAsync()) != null && !lineData.StartsWith("end_of_head"))
            {
                ParseHeaderLine(lineData);
            }

            // Recorded after the header is read so the stream has detected any byte-order mark.
            // The byte-offset helpers below decode with this encoding.
            Encoding = stream.CurrentEncoding;

            // Gather additional information from header
            await ProcessHeaderAsync();

            // Third, gets us to the first latitude/longitude line of data (no longer need information from the file)
            lineData = await stream.ReadLineAsync();

            // A file whose header is followed by no data lines is rejected here. Only the first
            // data line is checked.
            if (lineData == null)
            {
                throw new InvalidOperationException("Geoid file contains no data.");
            }
        }

        return Geoid;
    }

    /// <summary>
    /// Named an abstract method because each concrete class needs to implement this method to fit their particular formatting.
    /// </summary>
    protected abstract Task ProcessHeaderAsync();

    /// <summary>
    /// Named an abstract method because each concrete class needs to implement this method to fit their particular formatting.
    /// </summary>
    protected abstract Task WriteHeaderToStream(StreamWriter stream, double latitudeMin, double latitudeMax, double longitudeMin, double longitudeMax, int numRows, int numCols);

    protected abstract (double, double) GetLatitudeRange(int rowMin, int rowMax);

    protected abstract (double, double) GetLongitudeRange(int colMin, int colMax);

    public abstract Task<double> EvaluateHeightAsync(double latitude, double longitude);

    public async Task<List<string>> SplitGeoidAsync(long maxFileSizeBytes, string outputDirectory, bool deleteOriginalGeoid)
    {
        var geoidFileInfo = new FileInfo(GeoidFilePath);

        // Files already within the limit are moved or copied unchanged. The returned path is the
        // file in the output directory.
        if (geoidFileInfo.Length <= maxFileSizeBytes)
        {
            var outputFilePath = GeoidFilePath;

            // File.Copy without overwrite throws if a file of that name already exists in the
            // output directory.
            if (Path.GetDirectoryName(GeoidFilePath) != outputDirectory)
            {
                outputFilePath = Path.Combine(outputDirectory, Path.GetFileName(GeoidFilePath));
                if (deleteOriginalGeoid)
                {
                    File.Move(GeoidFilePath, outputFilePath);
                }
                else
                {
                    File.Copy(GeoidFilePath, outputFilePath);
                }
            }

            return [outputFilePath];
        }

        // Tile count is the file size divided by the limit, rounded up, so each tile holds roughly
        // maxFileSizeBytes of data. Example: a 250 MB file with a 100 MB limit gives 3 tiles.
        var subGeoidFileCount = (int)Math.Ceiling((double)geoidFileInfo.Length / maxFileSizeBytes);
        (int First, int Second) factors = MathUtils.GetClosestFactors(subGeoidFileCount);

        // We only want it to be a multiple of 2 at most, so we need to adjust the closest factors.
        while (factors.Second - factors.First > 2)
        {
            subGeoidFileCount++;
            factors = MathUtils.GetClosestFactors(subGeoidFileCount);
        }

        int subGeoidRowCount;
        int subGeoidColCount;

        // The larger factor goes along the longer grid axis so tiles stay close to square in
        // nodes.
        if (Geoid.NumberOfRows > Geoid.NumberOfColumns)
        {
            subGeoidRowCount = factors.Second;
            subGeoidColCount = factors.First;
        }
        else
        {
            subGeoidRowCount = factors.First;
            subGeoidColCount = factors.Second;
        }

        var subGeoidFilePaths = new List<string>();

        for (var rowIndex = 0; rowIndex < subGeoidRowCount; rowIndex++)
        {
            for (var colIndex = 0; colIndex < subGeoidColCount; colIndex++)
            {
                var subGeoidFilePath = await CreateSubGeoidAsync(rowIndex, colIndex, subGeoidRowCount, subGeoidColCount, outputDirectory);

                subGeoidFilePaths.Add(subGeoidFilePath);
            }
        }

        if (deleteOriginalGeoid)
        {
            File.Delete(GeoidFilePath);
        }

        return subGeoidFilePaths;
    }

    private async Task<string> CreateSubGeoidAsync(int subGeoidRowIndex, int subGeoidColIndex, int subGeoidRowCount, int subGeoidColCount, string outputDirectory)
    {
        // Row and column bounds are proportional slices of the full grid, with truncation toward
        // zero. Adjacent tiles share a boundary index because one tile's end equals the next
        // tile's start.
        var rowStart = (int)(Geoid.NumberOfRows * ((double)subGeoidRowIndex / subGeoidRowCount));
        var rowEnd = (int)(Geoid.NumberOfRows * ((double)(subGeoidRowIndex + 1) / subGeoidRowCount));

        var colStart = (int)(Geoid.NumberOfColumns * ((double)subGeoidColIndex / subGeoidColCount));
        var colEnd = (int)(Geoid.NumberOfColumns * ((double)(subGeoidColIndex + 1) / subGeoidColCount));

        // Add some overlap to the edges of the sub-geoids to account for floating-point errors.
        if (rowStart > 0)
        {
            // Overlap is a fraction of this tile's own span, truncated. Example: a 100-row span
            // with 0.05 moves the start back 5 rows. Spans under 20 nodes get no overlap. Outer
            // edges of the full grid are never extended.
            rowStart -= (int)((rowEnd - rowStart) * SubGeoidOverlappingAmount);
        }

        if (rowEnd < Geoid.NumberOfRows)
        {
            // The span used here already includes the widening of rowStart, so the end grows by
            // slightly more than the start did.
            rowEnd += (int)((rowEnd - rowStart) * SubGeoidOverlappingAmount);
        }

        var numRows = rowEnd - rowStart;

        if (colStart > 0)
        {
            colStart -= (int)((colEnd - colStart) * SubGeoidOverlappingAmount);
        }

        if (colEnd < Geoid.NumberOfColumns)
        {
            colEnd += (int)((colEnd - colStart) * SubGeoidOverlappingAmount);
        }

        var numCols = colEnd - colStart;

        // The header ranges must come from the widened bounds so the written header matches the
        // rows and columns actually emitted.
        var (latMin, latMax) = GetLatitudeRange(rowStart, rowEnd);
        var (lonMin, lonMax) = GetLongitudeRange(colStart, colEnd);

        var baseName = $"{Path.GetFileNameWithoutExtension(GeoidFilePath)}_{subGeoidRowIndex}_{subGeoidColIndex}{Path.GetExtension(GeoidFilePath)}";
        var subGeoidFilePath = Path.Combine(outputDirectory, baseName);

        Logger.LogDebug($"Creating subgeoid {baseName}...");

        using var subGeoidStream = File.CreateText(subGeoidFilePath);

        if (!string.IsNullOrEmpty(Geoid.Comments))
        {
            await subGeoidStream.WriteLineAsync(Geoid.Comments);
        }

        await subGeoidStream.WriteLineAsync("begin_of_head ================================================");
        await WriteHeaderToStream(subGeoidStream, latMin, latMax, lonMin, lonMax, numRows, numCols);
        await subGeoidStream.WriteLineAsync("end_of_head ================================================");

        using var geoidStream = File.OpenText(GeoidFilePath);

        // Read to the data section of the geoid file.
        while (!(await geoidStream.ReadLineAsync()) !.Contains("end_of_head"));

        for (var currentRow = 0; currentRow < Geoid.NumberOfRows; currentRow++)
        {
            var lineData = await geoidStream.ReadLineAsync();

            // Skip rows before the desired row range.
            if (currentRow < rowStart)
            {
                continue;
            }

            // Stop once past the desired row range.
            if (currentRow >= rowEnd)
            {
                break;
            }

            var latitude = new StringBuilder();
            var splitLine = lineData !.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            float parsedHeight = 0;
            // Only tokens that parse as floats are kept. parsedHeight is captured and read in
            // Select, which relies on LINQ evaluating Where and Select one element at a time.
            var heightsInRow = splitLine.Where((height, _) => float.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedHeight))
                .Select(_ => parsedHeight).ToArray();

            for (var i = colStart; i < colEnd; i++)
            {
                // Heights are rewritten in a fixed 10-character, 4-decimal format, so the source
                // file's number formatting is not preserved.
                latitude.Append(FormattableString.Invariant($"{heightsInRow[i],10:0.0000} "));
            }

            await subGeoidStream.WriteLineAsync(latitude.ToString());
        }

        Logger.LogDebug($"Created subgeoid {baseName} - {numRows} x {numCols}.");

        return subGeoidFilePath;
    }

    // Appends a comment line of the geoid file to the geoid's comments.
    protected void ParseCommentLine(string commentLine)
    {
        if (string.IsNullOrEmpty(Geoid.Comments))
        {
            Geoid.Comments = commentLine;
        }
        else
        {
            Geoid.Comments += $"\n{commentLine}";
        }
    }

    // Sets the header field.
    protected void ParseHeaderLine(string headerLine)
    {
        var colonIndex = headerLine.IndexOf(':');
            
        if (colonIndex == -1)
        {
            colonIndex = headerLine.IndexOf('=');
        }

        if (colonIndex != -1)
        {
            var key = headerLine.Substring(0, colonIndex).Trim();
            var value = headerLine.Substring(colonIndex + 1).Trim();

            // Comments can exist in the header.  If the value is empty or consists only of dashes, it is a comment.
            var valueToCheck = value;

            // A value that is empty or made only of dashes is treated as a separator and dropped.
            // Adding a duplicate key throws from Dictionary.Add.
            if (valueToCheck.Any(c => c != '-'))
            {
                Geoid.Header.Add(key, value);
            }
        }
    }

    // Finds the index of the particular grid node given a latitude or longitude.
    protected int GetLatIndex(double lat)
    {
        return GetIndex(Geoid.Latitudes, lat);
    }

    protected int GetLonIndex(double lon)
    {
        return GetIndex(Geoid.Longitudes, lon);
    }

    private static int GetIndex(double[] sortedArray, double val)
    {
        int index;

        // The direction is inferred from the first and last entries, so arrays with fewer than two
        // distinct values are treated as ascending.
        if (sortedArray[0] > sortedArray[sortedArray.Length - 1])
        {
            // Array is in descending order.
            index = Array.BinarySearch(sortedArray, val, new ReverseComparer<double>());
        }
        else
        {
            index = Array.BinarySearch(sortedArray, val);
        }

        // Index is the bitwise complement of the next larger element if the exact element was not found.  Converts this to the index of the next smaller element.
        if (index < 0)
        {
            // A miss returns the complement of the insertion point, so subtracting 1 gives the
            // node just below the value. A value before the first node yields -1, and a value past
            // the last node yields the last index.
            index = ~index - 1;
        }

        return index;
    }

    // Finds the position in the geoid file where the data starts.
    protected async Task<int> FindDataStartPositionAsync()
    {
        using (var stream = File.OpenRead(GeoidFilePath))
        {
            var sb = new StringBuilder();
            var buffer = new byte[1024];

            while (await stream.ReadAsync(buffer, 0, buffer.Length) is var byteCount and > 0)
            {
                var chars = new char[1024];
                // A fresh decoder is used per chunk, so a multi-byte character split across a
                // 1024-byte boundary may be decoded incorrectly. The returned byte offsets assume
                // such splits do not occur before the data starts.
                var decodedBytes = Encoding.GetDecoder().GetChars(buffer, 0, byteCount, chars, 0);

                sb.Append(chars, 0, decodedBytes);

                var temp = sb.ToString();
                var i = temp.IndexOf("end_of_head");

                if (i != -1)
                {
                    // Find the first line break after the end_of_head marker.
                    for (var j = i; j < temp.Length - 1; j++)
                    {
                        if (temp[j] == '\r')
                        {
                            // A CRLF pair counts as one line ending, so the returned offset points
                            // just past the \n. A lone \r ends the line by itself.
                            return temp.Substring(0, j + 1) is var res && temp[j + 1] == '\n'
                                ? Encoding.GetByteCount(temp.Substring(0, j + 2))
                                : Encoding.GetByteCount(res);
                        }

                        if (temp[j] == '\n')
                        {
                            return Encoding.GetByteCount(temp.Substring(0, j + 1));
                        }
                    }
                }
            }
        }

        return -1; // Didn't find marker. This geoid format is probably not supported by this application.
    }

    /// <summary>
    /// Returns the byte length of the first data row including its line ending. The cache seek
    /// assumes every data row has this same byte length.
    /// </summary>
    protected async Task<long> GetDataLineLengthAsync(int dataStartPosition)
    {
        using (var stream = File.OpenRead(GeoidFilePath))
        {
            stream.Seek(dataStartPosition, SeekOrigin.Begin);
            var buffer = new byte[1024];
            var sb = new StringBuilder();

            while (await stream.ReadAsync(buffer, 0, buffer.Length) is var byteCount and > 0)
            {
                var chars = new char[1024];
                Encoding.GetDecoder().GetChars(buffer, 0, byteCount, chars, 0);

                // The whole 1024-char array is appended regardless of how many chars were decoded.
                // Only the first line ending is used, so the tail never affects the result while a
                // line break appears within the decoded text.
                sb.Append(chars);
                var temp = sb.ToString();

                for (var j = 0; j < temp.Length - 1; j++)
                {
                    if (temp[j] == '\r')
                    {
                        return temp.Substring(0, j + 1) is var res && temp[j + 1] == '\n'
                            ? Encoding.GetByteCount(temp.Substring(0, j + 2))
                            : Encoding.GetByteCount(res);
                    }

                    if (temp[j] == '\n')
                    {
                        return Encoding.GetByteCount(temp.Substring(0, j + 1));
                    }
                }
            }
        }

        return -1;
    }

    #region Geoid Cache

    /// <summary>
    /// Populates the <see cref="IsgGeoidCache"/> with the points in the location of the specified indices.
    /// </summary>
    /// <remarks>
    /// The cache "window" will include an equal number of points above and below the latitude index passed in, and an equal number above
    /// and below the longitude index.  The number of points above and below will be the <code>indexRange</code> divided by 2.
    /// </remarks>
    /// <param name="latIndex">The index of the latitude used to center the cache window.</param>
    /// <param name="lonIndex">The index of the longitude used to center the cache window.</param>
    /// <param name="indexRange">The number of points above and below the latIndex/lonIndex axis to cache.  Default is 250.</param>
    protected async Task PopulateCacheAsync(int latIndex, int lonIndex, int indexRange = 250)
    {
        Logger.LogDebug($"Creating geoid cache for {Geoid.ModelName}...");

        var stopWatch = System.Diagnostics.Stopwatch.StartNew();

        // Clear the cache as it is from a previous lat/lon calculation.
        Cache.Cache.Clear();
            
        // Determine how many grid nodes to cache around a particular lat/lon pair.
        var window = indexRange / 2;

        // Set the window of grid node indices.
        Cache.MinLatitudeIndex = latIndex - window < 0 ? 0 : latIndex - window;
        Cache.MaxLatitudeIndex = latIndex + window >= Geoid.Latitudes.Length ? Geoid.Latitudes.Length - 1 : latIndex + window;
        Cache.MinLongitudeIndex = lonIndex - window < 0 ? 0 : lonIndex - window;
        Cache.MaxLongitudeIndex = lonIndex + window >= Geoid.Longitudes.Length ? Geoid.Longitudes.Length - 1 : lonIndex + window;

        var currentGeoidLine = await FindDataStartPositionAsync();

        // Get the data line length for caching. We will calculate num. of rows to cache based on the length of each line.
        var dataLineLength = await GetDataLineLengthAsync(currentGeoidLine);

        using (var stream = File.OpenRead(GeoidFilePath))
        {
            // Move to the first "grid" where the data is located.
            stream.Seek(currentGeoidLine, SeekOrigin.Begin);

            // Seek to the min. latitude index.
            stream.Seek(dataLineLength * Cache.MinLatitudeIndex, SeekOrigin.Current);

            var buffer = new byte[dataLineLength];

            // Cache the grid nodes
            for (var rowIndex = 0; rowIndex <= Cache.MaxLatitudeIndex - Cache.MinLatitudeIndex; rowIndex++)
            {
                // The buffer holds exactly one row, so each read consumes one line, including its
                // line ending.
                var bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length);
                var charArray = new char[bytesRead];
                _ = Encoding.GetDecoder().GetChars(buffer, 0, bytesRead, charArray, 0);
                var currentRowData = new StringBuilder().Append(charArray).ToString();
                float parsedHeight = 0;

                // Cache the grid node heights for the current row.
                // ReSharper disable once AccessToModifiedClosure
                var heightsInRow = currentRowData.Split(' ', StringSplitOptions.RemoveEmptyEntries)
                    .Where((height, index) => Cache.MinLongitudeIndex <= index && index <= Cache.MaxLongitudeIndex && float.TryParse(height, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedHeight))
                    // ReSharper disable once AccessToModifiedClosure
                    .Select(_ => parsedHeight == Geoid.NoDataValue ? float.NaN : parsedHeight).ToArray();

                Cache.Cache.Add(heightsInRow);
            }
        }

        Logger.LogDebug($"Created geoid cache for {Geoid.ModelName} in {stopWatch.ElapsedMilliseconds} ms.");
    }

    #endregion

    /// <summary>
    /// Adjusts the specified longitude to ensure consistency within the Geoid's longitude range.
    /// This method ensures that the longitude is normalized when the geoid's
    /// longitude range spans across the 180° or -180° meridians.
    /// </summary>
    /// <param name="longitude">The longitude value to be adjusted, in degrees.</param>
    /// <returns>The adjusted longitude value, normalized to fall within the Geoid's longitude range.</returns>
    protected double GetAdjustedLongitude(double longitude)
    {
        switch (longitude)
        {
            // This applies to grids stored in 0..360 longitude. Example: -120 becomes 240.
            case < 0 when Geoid.LongitudeMaxInGeoidCrs > 180:
                // The geoid's longitude range spans across the 180°/-180° meridian, and we need to wrap the longitude around (e.g. given -120, we need 240).
                return longitude + 360;

            // This applies to grids stored in -180..180 longitude that also extend west of 0.
            // Example: 240 becomes -120.
            case > 180 when Geoid.LongitudeMinInGeoidCrs < 0:
                // The geoid's longitude range spans across the 180°/-180° meridian, and we need to wrap the longitude around (e.g. given 240, we need -120).
                return longitude - 360;

            default:
                return longitude;
        }
    }
}
