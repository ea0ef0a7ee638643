/*
 * Reads and writes the header of version 1.0 ISG geoid grid files and interpolates geoid heights
 * from the grid. ProcessHeaderAsync first checks that every mandatory key is in the parsed header
 * dictionary, then copies the values onto the shared Geoid object, then checks each header spacing
 * against one recomputed from the extents and node counts and fills the Latitudes and Longitudes
 * node arrays. EvaluateHeightAsync relies on those arrays and the computed spacings, and loads
 * grid values through the cache on demand before interpolating. The header writer and the range
 * helpers turn row and column indices back into coordinates with the same computed spacings, so
 * they assume the header has already been processed.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using Galsanex.Utils;

namespace Galsanex.Data.Geoids.ISG
{
    // documentation can be found here - http://www.ngs.noaa.gov/PC_PROD/GEOID/ISG96.pdf

    internal class IsgParserV1 : IsgParserBase
    {
        /// <summary>
        /// Sets how many decimal places ValidateDelta compares spacings at and shows them with; 4
        /// gives a scale factor of 10^4, so 0.25 and 0.25004 both round to 2500 and are accepted as
        /// equal.
        /// </summary>
        protected virtual int CoordinateDecimalPlaces { get { return 4; } }

        public override Version IsgVersion { get; } = new(1, 0);

        public IsgParserV1(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        /// <summary>
        /// Processes the header lines of an ISG V1 formatted grid file
        /// </summary>
        /// <returns>Task</returns>
        protected override Task ProcessHeaderAsync()
        {
            // Checking keys first means a header missing any of them fails with a message naming
            // the key before any value is parsed.
            ValidateMandatoryFields(Geoid);

            SetGeometryProperties(Geoid);

            // Must run after SetGeometryProperties, because it reads the parsed extents, spacings
            // and node counts.
            ValidateDelta(Geoid);

            return Task.CompletedTask;
        }

        private void SetGeometryProperties(IsgGeoid geoid)
        {
            // Keys must match the lower-case names exactly; unknown keys are ignored. Doubles
            // parse with the invariant culture, so '.' is the decimal separator, and a malformed
            // value throws FormatException.
            foreach (KeyValuePair<string, string> line in geoid.Header)
            {
                switch (line.Key)
                {
                    case "model name":
                        geoid.ModelName = line.Value;
                        break;
                    case "model type":
                        geoid.ModelType = line.Value;
                        break;
                    case "units":
                        geoid.DataUnitsString = line.Value;
                        break;
                    case "reference":
                        geoid.ReferenceEllipsoid = line.Value;
                        break;
                    case "lat min":
                        geoid.LatitudeMinInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        // The bounds are also copied to the general properties, so both sets start
                        // out equal.
                        geoid.LatitudeMin = geoid.LatitudeMinInGeoidCrs;
                        break;
                    case "lat max":
                        geoid.LatitudeMaxInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        geoid.LatitudeMax = geoid.LatitudeMaxInGeoidCrs;
                        break;
                    case "lon min":
                        geoid.LongitudeMinInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        geoid.LongitudeMin = geoid.LongitudeMinInGeoidCrs;
                        break;
                    case "lon max":
                        geoid.LongitudeMaxInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        geoid.LongitudeMax = geoid.LongitudeMaxInGeoidCrs;
                        break;
                    case "delta lat":
                        geoid.LatitudeDeltaInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        break;
                    case "delta lon":
                        geoid.LongitudeDeltaInGeoidCrs = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        break;
                    case "nrows":
                        // Parsed with the current culture, unlike the doubles above.
                        geoid.NumberOfRows = int.Parse(line.Value);
                        break;
                    case "ncols":
                        geoid.NumberOfColumns = int.Parse(line.Value);
                        break;
                    case "nodata":
                        geoid.NoDataValue = double.Parse(line.Value, CultureInfo.InvariantCulture);
                        break;
                    default:
                        // Don't need to worry about other properties
                        // as long as the mandatory fields
                        // are present in the header.
                        break;
                }
            }
        }

        private void ValidateMandatoryFields(IsgGeoid geoid)
        {
            // mandatory fields must be present in the file
            string[] mandatoryPropertyList = ["lat min", "lat max", "lon min", "lon max", "delta lat", "delta lon", "nrows", "ncols", "nodata"];
            foreach (string mandatoryProperty in mandatoryPropertyList)
            {
                if (!geoid.Header.ContainsKey(mandatoryProperty))
                {
                    throw new InvalidOperationException($"Mandatory field '{mandatoryProperty}' is missing from the header of the file.");
                }
            }
        }

        private void ValidateDelta(IsgGeoid geoid)
        {
            // Both spacings are scaled by 10^CoordinateDecimalPlaces and rounded to whole numbers
            // before comparing, so they only need to agree to that many decimals. Example: lat min
            // 40, lat max 50, nrows 40 gives a computed spacing of 10 / 40 = 0.25, scaled to 2500,
            // which matches a header 'delta lat' of 0.25.
            double scaledUpValue = Math.Pow(10, CoordinateDecimalPlaces);

            // validate that the delta is equal to the calculated value
            Geoid.CalculatedLatitudeDeltaInGeoidCrs = (geoid.LatitudeMaxInGeoidCrs - geoid.LatitudeMinInGeoidCrs) / (geoid.NumberOfRows);
            // Scaled values are cast to long, which holds the range reached with 12 decimal
            // places.
            if ((long)Math.Round(Geoid.CalculatedLatitudeDeltaInGeoidCrs  * scaledUpValue) != (long)Math.Round(geoid.LatitudeDeltaInGeoidCrs * scaledUpValue))
            {
                // Builds a format such as "{0:f4}" so the message shows the computed spacing at
                // the same precision used for the comparison.
                string computedLatitudeDelta = string.Format("{0:f" + CoordinateDecimalPlaces.ToString() + "}", Geoid.CalculatedLatitudeDeltaInGeoidCrs);
                throw new InvalidOperationException($"{Geoid.ModelName} - Error in latitude grid. Computed 'delta lat' {computedLatitudeDelta} does not match 'delta lat' {geoid.LatitudeDeltaInGeoidCrs} in header. Make sure the header coordinate values are correct.");
            }

            // validate that the delta is equal to the calculated value
            Geoid.CalculatedLongitudeDeltaInGeoidCrs = (geoid.LongitudeMaxInGeoidCrs - geoid.LongitudeMinInGeoidCrs) / (geoid.NumberOfColumns);
            if ((long)Math.Round(Geoid.CalculatedLongitudeDeltaInGeoidCrs * scaledUpValue) != (long)Math.Round(geoid.LongitudeDeltaInGeoidCrs * scaledUpValue))
            {
                string computedLongitudeDelta = string.Format("{0:f" + CoordinateDecimalPlaces.ToString() + "}", Geoid.CalculatedLongitudeDeltaInGeoidCrs);
                throw new InvalidOperationException($"{Geoid.ModelName} - Error in longitude grid. Computed 'delta lon' {computedLongitudeDelta} does not match 'delta lon' {geoid.LongitudeDeltaInGeoidCrs} in header. Make sure the header coordinate values are correct.");
            }

            // calculate the latitude and longitude values of the grid nodes
            int numLatValues = geoid.NumberOfRows;
            // N rows split the extent into N spacings, so there are N + 1 node latitudes. With the
            // example above, Latitudes[0] is 50, Latitudes[1] is 49.75 and Latitudes[40] is 40.
            geoid.Latitudes = new double[numLatValues + 1];
            // Latitudes start at the maximum and decrease, so row 0 is the northern edge;
            // longitudes below start at the minimum and increase.
            double latitudeValue = geoid.LatitudeMaxInGeoidCrs;
            for (int i = 0; i <= numLatValues; ++i)
            {
                geoid.Latitudes[i] = latitudeValue;
                // Built by repeated subtraction, so rounding error can build up along the array
                // instead of each value being computed directly from its index.
                latitudeValue -= Geoid.CalculatedLatitudeDeltaInGeoidCrs;
            }

            int numLonValues = geoid.NumberOfColumns;
            geoid.Longitudes = new double[numLonValues + 1];
            double longitudeValue = geoid.LongitudeMinInGeoidCrs;
            for (int i = 0; i <= numLonValues; ++i)
            {
                geoid.Longitudes[i] = longitudeValue;
                longitudeValue += Geoid.CalculatedLongitudeDeltaInGeoidCrs;
            }
        }


        public override async Task<double> EvaluateHeightAsync(double latitude, double longitude)
        {
            longitude = GetAdjustedLongitude(longitude);

            // The query point is moved by half a header spacing (north in latitude, west in
            // longitude) before it is turned into indices, so each index chosen here names the
            // top-left node of the 2x2 block used below.
            int latIndex = GetLatIndex(latitude + Geoid.LatitudeDeltaInGeoidCrs / 2);
            int lonIndex = GetLonIndex(longitude - Geoid.LongitudeDeltaInGeoidCrs / 2);
            // The block also needs row latIndex + 1 and column lonIndex + 1, so both of those must
            // be below the row and column counts.
            if (latIndex < 0 || latIndex + 1 >= Geoid.NumberOfRows || lonIndex < 0 || lonIndex + 1 >= Geoid.NumberOfColumns)
            {
                // outside of grid
                return double.NaN;
            }

            // Only the top-left and bottom-right nodes of the block are checked; if either is
            // missing, the cache is filled starting from the top-left node.
            if (Cache.IsCached(latIndex, lonIndex) == false || Cache.IsCached(latIndex + 1, lonIndex + 1) == false)
            {
                await PopulateCacheAsync(latIndex, lonIndex, 250);
            }

            // retrieve 4 neighboring grid values
            double[][] gridValueAsVec =
                           [
                               [Cache.GetValue(latIndex, lonIndex), Cache.GetValue(latIndex, lonIndex + 1)],
                               [Cache.GetValue(latIndex + 1, lonIndex), Cache.GetValue(latIndex + 1, lonIndex + 1)]
                           ];


            // If any are double.NaN (outside the grid), return double.NaN
            if (gridValueAsVec.SelectMany(i => i).Any(height => double.IsNaN(height)))
            {
                return double.NaN;
            }

            // Fraction of a spacing that the point lies south of the row latIndex node; for
            // example, latitude 49.8 with Latitudes[latIndex] 50 and spacing 0.25 gives 0.8.
            double yAdjustMent = (Geoid.Latitudes[latIndex] - latitude) / Geoid.LatitudeDeltaInGeoidCrs;
            // Shifts the fraction by half a spacing and keeps it between 0 and 1: 0.8 becomes 0.3
            // and 0.2 becomes 0.7.
            double yArea = yAdjustMent < 0.5 ? yAdjustMent + 0.5 : yAdjustMent - 0.5;

            // Same as the latitude step, but measured eastward from the column lonIndex node,
            // because longitudes increase with the index.
            double xAdjustment = (longitude - Geoid.Longitudes[lonIndex]) / Geoid.LongitudeDeltaInGeoidCrs;
            double xArea = xAdjustment < 0.5 ? xAdjustment + 0.5 : xAdjustment - 0.5;

            // The row and column fractions weight the 2x2 block, whose first row is latIndex and
            // first column lonIndex.
            return InterpolationUtils.BilinearInterpolate(gridValueAsVec, yArea, xArea);

        }

        protected override async Task WriteHeaderToStream(StreamWriter stream, double latitudeMin, double latitudeMax, double longitudeMin, double longitudeMax, int numRows, int numCols)
        {
            // Keys are left-aligned to 10 characters. Text fields use ':' and numeric fields use
            // '='.
            await stream.WriteLineAsync($"{"model name",-10} : {Geoid.ModelName}");
            await stream.WriteLineAsync($"{"model type",-10} : {Geoid.ModelType}");
            await stream.WriteLineAsync($"{"units",-10} : {Geoid.DataUnitsString}");
            await stream.WriteLineAsync($"{"reference",-10} : {Geoid.ReferenceEllipsoid}");
            // Invariant formatting keeps '.' as the decimal separator whatever the current culture
            // is, so the parser above can read the file back.
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lat min",-10} = {latitudeMin,10:0.0000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lat max",-10} = {latitudeMax,10:0.0000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lon min",-10} = {longitudeMin,10:0.0000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lon max",-10} = {longitudeMax,10:0.0000}"));
            // The spacings written are the recomputed ones, not the values read from the header,
            // so they stay consistent with the written extents and counts.
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lat",-10} = {Geoid.CalculatedLatitudeDeltaInGeoidCrs,10:0.0000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lon",-10} = {Geoid.CalculatedLongitudeDeltaInGeoidCrs,10:0.0000}"));
            await stream.WriteLineAsync($"{"nrows",-10} = {numRows,10}");
            await stream.WriteLineAsync($"{"ncols",-10} = {numCols,10}");
            await stream.WriteLineAsync(FormattableString.Invariant($"{"nodata",-10} = {Geoid.NoDataValue,10:0.0000}"));
            // The format tag is written as 1.0 to match this parser's version.
            await stream.WriteLineAsync($"{"ISG format",-10} = {"1.0",10}");
        }

        protected override (double, double) GetLatitudeRange(int rowMin, int rowMax)
        {
            // Rows count down from the maximum latitude, so rowMax gives the minimum. Example: lat
            // max 50, spacing 0.25 and rows 4 to 8 give a range of 48 to 49.
            double latMin = Geoid.LatitudeMaxInGeoidCrs - (Geoid.CalculatedLatitudeDeltaInGeoidCrs * rowMax);
            double latMax = Geoid.LatitudeMaxInGeoidCrs - (Geoid.CalculatedLatitudeDeltaInGeoidCrs * rowMin);

            return (latMin, latMax);
        }

        protected override (double, double) GetLongitudeRange(int colMin, int colMax)
        {
            // Columns count up from the minimum longitude, so colMin gives the lower bound.
            double lonMin = Geoid.LongitudeMinInGeoidCrs + (Geoid.CalculatedLongitudeDeltaInGeoidCrs * colMin);
            double lonMax = Geoid.LongitudeMinInGeoidCrs + (Geoid.CalculatedLongitudeDeltaInGeoidCrs * colMax);

            return (lonMin, lonMax);
        }
    }
}
