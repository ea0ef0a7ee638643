using System.Globalization;
using Microsoft.Extensions.Logging;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using ProjNet.CoordinateSystems;

namespace Galsanex.Data.Geoids.ISG;

internal class IsgParserV2 : IsgParserBase
{
    public override Version IsgVersion { get; } = new Version("2.0");

    private readonly ISpatialReferenceDirectory _spatialReferenceDirectory;
    private readonly ILoggerFactory _loggerFactory;
    private SpatialReferenceServices? _spatialReferenceServices;

    private int _coordinateDecimalPlaces = 6;

    public IsgParserV2(ILoggerFactory loggerFactory, ISpatialReferenceDirectory spatialReferenceDirectory)
        : base(loggerFactory)
    {
        _spatialReferenceDirectory = spatialReferenceDirectory;
        _loggerFactory = loggerFactory;
    }

    protected override async Task ProcessHeaderAsync()
    {
        // If the coordinate type is projected, replace the lat/lon keys that were saved earlier to the standard keys so the remaining provessing of the different versions can be idenitcal.
        var latKeys = new string[] { "lat min", "lat max", "lon min", "lon max", "delta lat", "delta lon", "nrows", "ncols", "nodata" };
        var projKeys = new string[] { "north min", "north max", "east min", "east max", "delta north", "delta east", "nrows", "ncols", "nodata" };
        if (Geoid.Header["coord type"] == "projected")
        {
            for (int i = 0; i < 6; i++)
            {
                if (Geoid.Header.TryGetValue(projKeys[i], out var value))
                {
                    Geoid.Header.Add(latKeys[i], value);
                    Geoid.Header.Remove(projKeys[i]);
                }
            }
            _coordinateDecimalPlaces = 3;
        }

        if (Geoid.Header.TryGetValue("data format", out var dataFormat) && dataFormat == "sparse")
        {
            throw new NotSupportedException("Geoid with sparse data format not supported.");
        }

        SetGeometryProperties();

        ValidateDelta();

        await AdjustForCoordinateSystemAsync();
    }

    private void SetGeometryProperties()
    {
        Func<string, double> _parseDouble = value => double.Parse(value, CultureInfo.InvariantCulture);

        if (Geoid.Header["coord units"] == "dms")
        {
            _parseDouble = Galsanex.Utils.DecimalDegreesUtils.DmsToDegrees;
        }

        foreach (var item in Geoid.Header)
        {
            switch (item.Key)
            {
                case "model name":
                    Geoid.ModelName = item.Value;
                    break;
                case "model year":
                    Geoid.ModelYear = item.Value;
                    break;
                case "model type":
                    Geoid.ModelType = item.Value;
                    break;
                case "data type":
                    Geoid.DataType = item.Value;
                    break;
                case "data units":
                    Geoid.DataUnitsString = item.Value;
                    break;
                case "data format":
                    Geoid.DataFormat = item.Value;
                    break;
                case "data ordering":
                    Geoid.DataOrdering = item.Value;
                    break;
                case "ref ellipsoid":
                    Geoid.ReferenceEllipsoid = item.Value;
                    break;
                case "ref frame":
                    Geoid.ReferenceFrame = item.Value;
                    break;
                case "height datum":
                    Geoid.HeightDatum = item.Value;
                    break;
                case "tide system":
                    Geoid.TideSystem = item.Value;
                    break;
                case "coord type":
                    Geoid.CoordinateType = item.Value;
                    break;
                case "coord units":
                    Geoid.CoordinateUnits = item.Value;
                    break;
                case "map projection":
                    Geoid.MapProjection = item.Value;
                    break;
                case "EPSG code":
                    Geoid.EpsgCode = item.Value;
                    break;
                case "creation date":
                    Geoid.CreationDate = item.Value;
                    break;
                case "lat min":
                    Geoid.LatitudeMinInGeoidCrs = _parseDouble(item.Value);
                    break;
                case "lat max":
                    Geoid.LatitudeMaxInGeoidCrs = _parseDouble(item.Value);
                    break;
                case "lon min":
                    Geoid.LongitudeMinInGeoidCrs = _parseDouble(item.Value);
                    break;
                case "lon max":
                    Geoid.LongitudeMaxInGeoidCrs = _parseDouble(item.Value); ;
                    break;
                case "delta lat":
                    Geoid.LatitudeDeltaInGeoidCrs = _parseDouble(item.Value);
                    break;
                case "delta lon":
                    Geoid.LongitudeDeltaInGeoidCrs = _parseDouble(item.Value);
                    break;
                case "nrows":
                    Geoid.NumberOfRows = int.Parse(item.Value);
                    break;
                case "ncols":
                    Geoid.NumberOfColumns = int.Parse(item.Value);
                    break;
                case "nodata":
                    Geoid.NoDataValue = double.Parse(item.Value, CultureInfo.InvariantCulture);
                    break;
            }
        }
    }

    private void ValidateDelta()
    {
        // Delta in header may be rounded to cm instead of decimalPlaces of a degree.
        // Check delta to make sure it was computed from header properties latmin, latmax, nrows and is close.
        // If not the header properties provided are insufficient to compute the actual grid size.
        double pow10DecimalPlacesOfType = Math.Pow(10, _coordinateDecimalPlaces);

        Geoid.CalculatedLatitudeDeltaInGeoidCrs = (Geoid.LatitudeMaxInGeoidCrs - Geoid.LatitudeMinInGeoidCrs) / (Geoid.NumberOfRows - 1);
        if ((int)Math.Round(Geoid.CalculatedLatitudeDeltaInGeoidCrs * pow10DecimalPlacesOfType) != (int)Math.Round(Geoid.LatitudeDeltaInGeoidCrs * pow10DecimalPlacesOfType))
        {
            if (Geoid.CoordinateUnits == "dms")
            {
                throw new InvalidOperationException($"{Geoid.ModelName} - Error in latitude grid. Computed 'delta lat' {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(Geoid.CalculatedLatitudeDeltaInGeoidCrs)} does not match 'delta lat' {Geoid.Header["delta lat"]} in header. Make sure the header coordinate values are correct.");
            }
            throw new InvalidOperationException($"{Geoid.ModelName} - Error in latitude grid. Computed 'delta lat' {string.Format("{0:f" + _coordinateDecimalPlaces.ToString() + "}", Geoid.CalculatedLatitudeDeltaInGeoidCrs)} does not match 'delta lat' {Geoid.LatitudeDeltaInGeoidCrs} in header. Make sure the header coordinate values are correct.");
        }

        Geoid.CalculatedLongitudeDeltaInGeoidCrs = (Geoid.LongitudeMaxInGeoidCrs - Geoid.LongitudeMinInGeoidCrs) / (Geoid.NumberOfColumns - 1);
        if((int)Math.Round(Geoid.CalculatedLongitudeDeltaInGeoidCrs * pow10DecimalPlacesOfType) != (int)Math.Round(Geoid.LongitudeDeltaInGeoidCrs * pow10DecimalPlacesOfType))
        {
            if (Geoid.CoordinateUnits == "dms")
            {
                throw new InvalidOperationException($"{Geoid.ModelName} - Error in longitude grid. Computed 'delta lon' {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(Geoid.CalculatedLongitudeDeltaInGeoidCrs)} does not match 'delta lon' {Geoid.Header["delta lon"]} in header. Make sure the header coordinate values are correct.");
            }
            throw new InvalidOperationException($"{Geoid.ModelName} - Error in longitude grid. Computed 'delta lon' {string.Format("{0:f" + _coordinateDecimalPlaces.ToString() + "}", Geoid.CalculatedLongitudeDeltaInGeoidCrs)} does not match 'delta lon' {Geoid.LongitudeDeltaInGeoidCrs} in header. Make sure the header coordinate values are correct.");
        }

        // Latitudes (rows) presented in order declared in header
        // Parser needs to convert order to north-to-south
        bool reverseLats = IsLatitudeReversed();
        int latDelta = reverseLats ? 1 : -1;
        double latMin = reverseLats ? Geoid.LatitudeMinInGeoidCrs : Geoid.LatitudeMaxInGeoidCrs;
        Geoid.Latitudes = new double[Geoid.NumberOfRows];
        for (int i = 0; i < Geoid.NumberOfRows; i++)
        {
            Geoid.Latitudes[i] = latMin + latDelta * i * Geoid.CalculatedLatitudeDeltaInGeoidCrs;
        }

        // Longitudes (colms) presented in order declared in header
        // Parser needs to convert order to west-to-east
        bool reverseLons = IsLongitudeReversed();
        int lonDelta = reverseLons ? -1 : 1;
        double lonMin = reverseLons ? Geoid.LongitudeMaxInGeoidCrs : Geoid.LongitudeMinInGeoidCrs;
        Geoid.Longitudes = new double[Geoid.NumberOfColumns];
        for (int i = 0; i < Geoid.NumberOfColumns; i++)
        {
            Geoid.Longitudes[i] = lonMin + lonDelta * i * Geoid.CalculatedLongitudeDeltaInGeoidCrs;
        }
    }

    private async Task AdjustForCoordinateSystemAsync()
    {
        CoordinateSystem? referencedCrs = null;
        if (!string.IsNullOrEmpty(Geoid.EpsgCode))
        {
            if (int.TryParse(Geoid.EpsgCode, out int epsgCode) && epsgCode != SpatialReferenceDirectory.Wgs84Srid)
            {
                referencedCrs = await _spatialReferenceDirectory.LookupCoordinateSystem(epsgCode, SpatialReferenceAuthority.Epsg);
            }
        }

        if (referencedCrs is not null)
        {
            var destCrs = referencedCrs;

            _spatialReferenceServices ??= new SpatialReferenceServices(_spatialReferenceDirectory, new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger("GeoidParser")));

            _spatialReferenceServices.UpdateSourceSrid(SpatialReferenceDirectory.Wgs84);
            _spatialReferenceServices.UpdateTargetSrid(destCrs);

            var forwardTransformer = new SpatialReferenceServices(_spatialReferenceDirectory, new MicrosoftLoggerAdapter(_loggerFactory.CreateLogger("GeoidParser")));

            forwardTransformer.UpdateSourceSrid(referencedCrs);
            forwardTransformer.UpdateTargetSrid(SpatialReferenceDirectory.Wgs84);

            (Geoid.LongitudeMin, Geoid.LatitudeMin) = forwardTransformer.Transform(Geoid.LongitudeMinInGeoidCrs, Geoid.LatitudeMinInGeoidCrs);
            (Geoid.LongitudeMax, Geoid.LatitudeMax) = forwardTransformer.Transform(Geoid.LongitudeMaxInGeoidCrs, Geoid.LatitudeMaxInGeoidCrs);
        }
        else
        {
            Geoid.LatitudeMin = Geoid.LatitudeMinInGeoidCrs;
            Geoid.LatitudeMax = Geoid.LatitudeMaxInGeoidCrs;
            Geoid.LongitudeMin = Geoid.LongitudeMinInGeoidCrs;
            Geoid.LongitudeMax = Geoid.LongitudeMaxInGeoidCrs;
        }
    }

    public async override Task<double> EvaluateHeightAsync(double latitude, double longitude)
    {
        if (_spatialReferenceServices is not null)
        {
            (longitude, latitude) = _spatialReferenceServices.Transform(longitude, latitude);
        }

        longitude = GetAdjustedLongitude(longitude);
        var latIndex = GetLatIndex(latitude);
        var lonIndex = GetLonIndex(longitude);
        
        if (latIndex < 0 || latIndex + 1 >= Geoid.NumberOfRows || lonIndex < 0 || lonIndex + 1 >= Geoid.NumberOfColumns)
        {
            return double.NaN;
        }

        if (!Cache.IsCached(latIndex, lonIndex))
        {
            await PopulateCacheAsync(latIndex, lonIndex, 250);
        }

        var zVals = new double[][]
        {
            [
                Cache.GetValue(latIndex, lonIndex),
                Cache.GetValue(latIndex, lonIndex + 1)
            ],
            [
                Cache.GetValue(latIndex + 1, lonIndex),
                Cache.GetValue(latIndex + 1, lonIndex + 1)
            ]
        };

        if (zVals.SelectMany(i => i).Any(height => double.IsNaN(height)))
        {
            return double.NaN;
        }

        var u = Math.Abs(latitude - Geoid.Latitudes[latIndex]) / Geoid.LatitudeDeltaInGeoidCrs;
        var v = Math.Abs(longitude - Geoid.Longitudes[lonIndex]) / Geoid.LongitudeDeltaInGeoidCrs;

        return Galsanex.Utils.InterpolationUtils.BilinearInterpolate(zVals, u, v);
    }

    protected async override Task WriteHeaderToStream(StreamWriter stream, double latitudeMin, double latitudeMax, double longitudeMin, double longitudeMax, int numRows, int numCols)
    {
        await stream.WriteLineAsync($"{"model name",-14} : {ValueOrDashes(Geoid.ModelName)}");
        await stream.WriteLineAsync($"{"model year", -14} : {ValueOrDashes(Geoid.ModelYear)}");
        await stream.WriteLineAsync($"{"model type", -14} : {ValueOrDashes(Geoid.ModelType)}");
        await stream.WriteLineAsync($"{"data type", -14} : {ValueOrDashes(Geoid.DataType)}");
        await stream.WriteLineAsync($"{"data units", -14} : {ValueOrDashes(Geoid.DataUnitsString)}");
        await stream.WriteLineAsync($"{"data format", -14} : {ValueOrDashes(Geoid.DataFormat)}");
        await stream.WriteLineAsync($"{"data ordering", -14} : {ValueOrDashes(Geoid.DataOrdering)}");
        await stream.WriteLineAsync($"{"ref ellipsoid", -14} : {ValueOrDashes(Geoid.ReferenceEllipsoid)}");
        await stream.WriteLineAsync($"{"ref frame", -14} : {ValueOrDashes(Geoid.ReferenceFrame)}");
        await stream.WriteLineAsync($"{"height datum", -14} : {ValueOrDashes(Geoid.HeightDatum)}");
        await stream.WriteLineAsync($"{"tide systen", -14} : {ValueOrDashes(Geoid.TideSystem)}");
        await stream.WriteLineAsync($"{"coord type",-14} : {ValueOrDashes(Geoid.CoordinateType)}");
        await stream.WriteLineAsync($"{"coord units",-14} : {ValueOrDashes(Geoid.CoordinateUnits)}");
        await stream.WriteLineAsync($"{"map projection",-14} : {ValueOrDashes(Geoid.MapProjection)}");
        await stream.WriteLineAsync($"{"EPSG code",-14} : {ValueOrDashes(Geoid.EpsgCode)}");

        if (Geoid.CoordinateType == "projected")
        {
            await stream.WriteLineAsync(FormattableString.Invariant($"{"north min",-14} = {latitudeMin,11:0.000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"north max",-14} = {latitudeMax,11:0.000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"east min",-14} = {longitudeMin,11:0.000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"east max",-14} = {longitudeMax,11:0.000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta north",-14} = {Geoid.CalculatedLatitudeDeltaInGeoidCrs,11:0.000}"));
            await stream.WriteLineAsync(FormattableString.Invariant($"{"delta east",-14} = {Geoid.CalculatedLongitudeDeltaInGeoidCrs,11:0.000}"));
        }
        else
        {
            if (Geoid.CoordinateUnits == "dms")
            {
                await stream.WriteLineAsync($"{"lat min",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(latitudeMin),11}");
                await stream.WriteLineAsync($"{"lat max",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(latitudeMax),11}");
                await stream.WriteLineAsync($"{"lon min",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(longitudeMin),11}");
                await stream.WriteLineAsync($"{"lon max",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(longitudeMax),11}");
                await stream.WriteLineAsync($"{"delta lat",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(Geoid.CalculatedLatitudeDeltaInGeoidCrs),11}");
                await stream.WriteLineAsync($"{"delta lon",-14} = {Galsanex.Utils.DecimalDegreesUtils.DegreesToDms(Geoid.CalculatedLongitudeDeltaInGeoidCrs),11}");
            }
            else
            {
                await stream.WriteLineAsync(FormattableString.Invariant($"{"lat min",-14} = {latitudeMin,11:0.000000}"));
                await stream.WriteLineAsync(FormattableString.Invariant($"{"lat max",-14} = {latitudeMax,11:0.000000}"));
                await stream.WriteLineAsync(FormattableString.Invariant($"{"lon min",-14} = {longitudeMin,11:0.000000}"));
                await stream.WriteLineAsync(FormattableString.Invariant($"{"lon max",-14} = {longitudeMax,11:0.000000}"));
                await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lat",-14} = {Geoid.CalculatedLatitudeDeltaInGeoidCrs,11:0.000000}"));
                await stream.WriteLineAsync(FormattableString.Invariant($"{"delta lon",-14} = {Geoid.CalculatedLongitudeDeltaInGeoidCrs,11:0.000000}"));
            } 
        }
        await stream.WriteLineAsync($"{"nrows",-14} = {numRows,11}");
        await stream.WriteLineAsync($"{"ncols",-14} = {numCols,11}");
        await stream.WriteLineAsync(FormattableString.Invariant($"{"nodata",-14} = {Geoid.NoDataValue,11:0.0000}"));
        await stream.WriteLineAsync($"{"creation date",-14} = {Geoid.CreationDate,11}");
        await stream.WriteLineAsync($"{"ISG format",-14} = {"2.0",11}");
    }

    protected override (double, double) GetLatitudeRange(int rowMin, int rowMax)
    {
        double latMin;
        double latMax;
        if (IsLatitudeReversed())
        {
            latMin = Geoid.LatitudeMinInGeoidCrs + Geoid.CalculatedLatitudeDeltaInGeoidCrs * rowMin;
            latMax = Geoid.LatitudeMinInGeoidCrs + Geoid.CalculatedLatitudeDeltaInGeoidCrs * (rowMax - 1);
            return (latMin, latMax);
        }

        latMin = Geoid.LatitudeMaxInGeoidCrs - Geoid.CalculatedLatitudeDeltaInGeoidCrs * (rowMax - 1);
        latMax = Geoid.LatitudeMaxInGeoidCrs - Geoid.CalculatedLatitudeDeltaInGeoidCrs * rowMin;
        return (latMin, latMax);
    }

    protected override (double, double) GetLongitudeRange(int colMin, int colMax)
    {
        double lonMin;
        double lonMax;
        if (IsLongitudeReversed())
        {
            lonMin = Geoid.LongitudeMaxInGeoidCrs - Geoid.CalculatedLongitudeDeltaInGeoidCrs * (colMax - 1);
            lonMax = Geoid.LongitudeMaxInGeoidCrs - Geoid.CalculatedLongitudeDeltaInGeoidCrs * colMin;
        }
        else
        {
            lonMin = Geoid.LongitudeMinInGeoidCrs + Geoid.CalculatedLongitudeDeltaInGeoidCrs * colMin;
            lonMax = Geoid.LongitudeMinInGeoidCrs + Geoid.CalculatedLongitudeDeltaInGeoidCrs * (colMax - 1);
        }

        return (lonMin, lonMax);
    }

    private bool IsLatitudeReversed()
    {
        return (Geoid.DataOrdering == "S-to-N, W-to-E" || Geoid.DataOrdering == "S-to-N, E-to-W") ? true : false;
    }

    private bool IsLongitudeReversed()
    {
        return (Geoid.DataOrdering == "N-to-S, E-to-W" || Geoid.DataOrdering == "S-to-N, E-to-W") ? true : false;
    }

    internal static string ValueOrDashes(string? property) => !string.IsNullOrEmpty(property) ? property : "---";
}
