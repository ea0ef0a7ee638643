using DorneBex.Core.Units;
using GARRINIX.CoordinateSystems; using Galsanex.Data;
using DorneBex.Mvvm; using Mvvm.Core; using Galsanex.Model; using Galsanex.Messaging;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;
using Unit = DorneBex.Core.Units.Unit;

namespace Galsanex.Data.Geoids.ISG;

public class IsgGeoid : IGeoid
{
    private IIsgParser _parser;

    public string Comments { get; set; }
    public string ModelName { get; set; }
    public string ModelYear { get; set; }

    /// <summary>
    /// Represents the type of Earth model.
    /// </summary>
    /// <remarks>
    /// DS: Discrete Sampling Surface
    /// GM: gravimetric geoid model
    /// CG: combined gravimetric geoid model and control surface data
    /// ANOM: model of gravimetric anomaly values
    /// AST: model of astrogeodetic values
    /// </remarks>
    public string ModelType { get; set; }

    /// <summary>
    /// Specifies the unit or data format used for representing geoid-related data in an ISG file.
    /// This field typically indicates the measurement units such as meters (m) or feet (ft),
    /// but it is commonly populated with a default value of 'm' even when alternative units are used.
    /// </summary>
    public string DataType { get; set; }

    public string DataUnitsString { get; set; }

    /// <summary>
    /// Any units text other than "feet" is read as meters, including a missing value.
    /// </summary>
    public Unit DataUnit => DataUnitsString == "feet" ? Unit.Feet : Unit.Meter;

    /// <summary>
    /// Represents the data format type, which describes the structure and organization of data
    /// within an ISG file.
    /// </summary>
    /// <remarks>
    /// Common values for this property include:
    /// - `regI` (regular grid)
    /// - `list latitude longitude height`
    /// - `list longitude latitude height`
    /// This information indicates whether the geoid data is organized as a regular grid or as a list of points,
    /// and specifies the order in which coordinates are provided.
    /// </remarks>
    public string DataFormat { get; set; }

    /// <summary>
    /// Specifies the order of latitude and longitude in a list of verticals.
    /// Typically set to 'latitude longitude' when no specific value is provided.
    /// </summary>
    public string DataOrdering { get; set; }

    /// <summary>
    /// Represents the name of the reference ellipsoid used for geodetic calculations.
    /// This property specifies an approximation of the Earth's surface for geodetic and cartographic purposes.
    /// <list type="bullet">
    /// <item><description><strong>GRS 80</strong>: Geodetic Reference System 1980, commonly used in modern global navigation systems.</description></item>
    /// <item><description><strong>bessel 1841</strong>: Bessel ellipsoid, historically used extensively for surveying in Europe.</description></item>
    /// </list>
    /// </summary>
    public string ReferenceEllipsoid { get; set; }

    /// <summary>
    /// Represents the reference frame in a geodetic or geophysical system. This property is typically a label that describes the coordinate frame or standard
    /// in which the spatial data is measured or represented.
    /// </summary>
    public string ReferenceFrame { get; set; }
    public string HeightDatum { get; set; }
    public string TideSystem { get; set; }
    public string CoordinateType { get; set; }
    public string CoordinateUnits { get; set; }
    public string MapProjection { get; set; }
    public string EpsgCode { get; set; }

    /// <summary>
    /// A missing, unparsable, zero or negative EPSG code gives null.
    /// </summary>
    public int? ReferenceSrid => int.TryParse(EpsgCode, out var epsgCode) && epsgCode > 0 ? epsgCode : null;

    public double LatitudeMinInGeoidCrs { get; set; }
    public double LatitudeMaxInGeoidCrs { get; set; }
    public double LatitudeDeltaInGeoidCrs { get; set; }
    public double CalculatedLatitudeDeltaInGeoidCrs { get; set; }

    public double LongitudeMinInGeoidCrs { get; set; }
    public double LongitudeMaxInGeoidCrs { get; set; }
    public double LongitudeDeltaInGeoidCrs { get; set; }
    public double CalculatedLongitudeDeltaInGeoidCrs { get; set; }

    public int NumberOfRows { get; set; }
    public int NumberOfColumns { get; set; }

    public double NoDataValue { get; set; }

    public Dictionary<string, string> Header { get; set; } = new();

    public string CreationDate { get; set; }

    public Version IsgVersion { get; set; }

    public double LongitudeMax { get; set; }
    public double LatitudeMin { get; set; }
    public double LatitudeMax { get; set; }
    public double LongitudeMin { get; set; }

    /// <summary>
    /// Array holding latitude values
    /// </summary>
    public double[] Latitudes { get; set; }

    /// <summary>
    /// Array holding longitude values
    /// </summary>
    public double[] Longitudes { get; set; }

    /// <summary>
    /// Parses a geoid ISG file from the given file path.
    /// </summary>
    /// <param name="filePath">Full path to the geoid file.</param>
    /// <param name="spacialReferenceDirectory">Dependency service which can create spatial reference objects based on SRID.</param>
    /// <param name="logger">Logger.</param>
    /// <returns>GeoidIsg with data based on format version.</returns>
    public static async Task<IsgGeoid> ParseAsync(string filePath, ISpatialReferenceDirectory spacialReferenceDirectory, ILogger logger)
    {
        // The logger argument is not used; the parser logs through a factory resolved from the
        // container.
        var geoidParser = await GetParserAsync(filePath, spacialReferenceDirectory,
            global::System.Mvvm.Current.Ioc.Get<ILoggerFactory>());
        var geoid = await geoidParser.ParseAsync(filePath);
        // The parser stays attached because height lookups and splitting go back to it.
        geoid._parser = geoidParser;
        return geoid;
    }

    public Task<double> EvaluateHeightAsync(double latitude, double longitude)
    {
        return _parser.EvaluateHeightAsync(latitude, longitude);
    }

    /// <summary>
    /// Only the header is scanned, stopping at end_of_head or the end of the file; the first "ISG
    /// format" line picks the parser.
    /// </summary>
    private static async Task<IIsgParser> GetParserAsync(string geoidFilePath, ISpatialReferenceDirectory spacialReferenceDirectory, ILoggerFactory loggerFactory)
    {
        using var geoidFile = File.OpenText(geoidFilePath);
        var logger = loggerFactory.CreateLogger<IsgGeoid>();
        string line;

        while ((line = await geoidFile.ReadLineAsync()) != null && !line.StartsWith("end_of_head"))
        {
            if (line.StartsWith("ISG format"))
            {
                // The version is the text after the first '='; a line with no '=' throws
                // IndexOutOfRangeException.
                var format = line.Split('=')[1].Trim();

                switch (format)
                {
                    case "1.0":
                        return new IsgParserV1(loggerFactory);
                    case "1.01":
                        return new IsgParserV1M1(loggerFactory);
                    case "2.0":
                        return new IsgParserV2(loggerFactory, spacialReferenceDirectory);
                    // An unknown version stops parsing instead of falling back, since another
                    // layout would misread the grid.
                    default:
                        throw new NotSupportedException($"Version {format} is unsupported. Supported ISG Versions: 1.0, 1.01, 2.0");
                }
            }
        }

        // Files with no format line are taken as version 1.0.
        logger?.LogWarning("No ISG format header found. Assuming v1.0.");
        return new IsgParserV1(loggerFactory);
    }

    public Task<List<string>> SplitAsync(long maxFileSizeBytes, string outputDirectory, bool deleteOriginalGeoid)
    {
        return _parser.SplitGeoidAsync(maxFileSizeBytes, outputDirectory, deleteOriginalGeoid);
    }
}
