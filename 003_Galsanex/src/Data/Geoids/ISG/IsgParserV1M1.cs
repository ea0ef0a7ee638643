/*
 * Handles version 1.01 ISG files, which here differ from version 1.0 only in coordinate precision.
 * The inherited spacing check compares at 12 decimal places instead of 4, and the header is
 * written with 12-decimal coordinates and a format tag of 1.01. Parsing and height evaluation are
 * inherited unchanged.
 */
using Microsoft.Extensions.Logging;
using System.IO;

namespace Galsanex.Data.Geoids.ISG
{
    // documentation can be found here - http://www.ngs.noaa.gov/PC_PROD/GEOID/ISG96.pdf

    internal class IsgParserV1M1 : IsgParserV1 
    {
        /// <summary>
        /// With 12 places, ValidateDelta scales by 10^12, so a header spacing of 0.250000000001
        /// against a computed 0.25 now fails, where version 1.0 accepted it.
        /// </summary>
        protected override int CoordinateDecimalPlaces { get { return 12; } }

        public override Version IsgVersion { get; } = new(1, 1);

        public IsgParserV1M1(ILoggerFactory loggerFactory) : base(loggerFactory)
        {
        }

        protected override async Task WriteHeaderToStream(StreamWriter stream, double latitudeMin, double latitudeMax, double longitudeMin, double longitudeMax, int numRows, int numCols)
        {
            await stream.WriteLineAsync($"{"model name",-10} : {Geoid.ModelName}");
            await stream.WriteLineAsync($"{"model type",-10} : {Geoid.ModelType}");
            await stream.WriteLineAsync($"{"units",-10} : {Geoid.DataUnitsString}");
            await stream.WriteLineAsync($"{"reference",-10} : {Geoid.ReferenceEllipsoid}");

            // The width grows to 18 to fit twelve decimals, and the invariant culture keeps '.' as
            // the separator.
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lat min",-10} = {latitudeMin,18:0.000000000000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lat max",-10} = {latitudeMax,18:0.000000000000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lon min",-10} = {longitudeMin,18:0.000000000000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"lon max",-10} = {longitudeMax,18:0.000000000000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lat",-10} = {Geoid.CalculatedLatitudeDeltaInGeoidCrs,10:0.000000000000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lon",-10} = {Geoid.CalculatedLongitudeDeltaInGeoidCrs,10:0.000000000000}"));
            await stream.WriteLineAsync($"{"nrows",-10} = {numRows,18}");
            await stream.WriteLineAsync($"{"ncols",-10} = {numCols,18}");
            // Nodata keeps four decimals, as in version 1.0.
            await stream.WriteLineAsync(FormattableString.Invariant($"{"nodata",-10} = {Geoid.NoDataValue,18:0.0000}"));
            await stream.WriteLineAsync($"{"ISG format",-10} = {"1.01",18}");
        }
    }
}
