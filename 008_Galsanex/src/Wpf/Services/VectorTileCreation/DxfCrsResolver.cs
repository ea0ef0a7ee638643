using System.Globalization;
using System.IO;
using GARRINIX.CoordinateSystems;
using Microsoft.Extensions.Logging;
using ProjNet.CoordinateSystems;

namespace DorneBex.DataSync.IO.Import.Dxf;

/// <summary>
/// Works out which coordinate system a DXF drawing is in: from the drawing extents in its header it
/// suggests one, and the user confirms or picks another.
/// </summary>
public static class DxfCrsResolver
{
    /// <summary>
    /// The drawing extents ($EXTMIN, $EXTMAX) of the header, or null when the header has none.
    /// </summary>
    public static (double MinX, double MinY, double MaxX, double MaxY)? GetBoundsFromHeader(string content)
    {
        var min = ReadPoint(content, "$EXTMIN");
        var max = ReadPoint(content, "$EXTMAX");
        return min is { } a && max is { } b ? (a.X, a.Y, b.X, b.Y) : null;
    }

    /// <summary>
    /// Extents within longitude/latitude ranges suggest WGS 84; other extents suggest the
    /// project's own coordinate system. Null when the user aborts.
    /// </summary>
    public static Task<CoordinateSystem?> ResolveAsync(string content, (double MinX, double MinY, double MaxX, double MaxY)? bounds,
        IDxfImportUserInteraction handler, ISpatialReferenceServices spatialReferenceServices, ILogger logger)
    {
        int? epsg = null;
        string? name = null;
        var confidence = DxfCrsDetector.CrsConfidence.None;
        if (bounds is { } b && b.MinX >= -180 && b.MaxX <= 180 && b.MinY >= -90 && b.MaxY <= 90)
        {
            (epsg, name, confidence) = (4326, GeographicCoordinateSystem.WGS84.Name, DxfCrsDetector.CrsConfidence.Possible);
        }
        else if (bounds != null && spatialReferenceServices.FromSystem is ProjectedCoordinateSystem projected)
        {
            (epsg, name, confidence) = (spatialReferenceServices.SourceSrid, projected.Name, DxfCrsDetector.CrsConfidence.Possible);
        }

        logger.LogInformation("DXF extents {Bounds}: suggesting {Name} ({Confidence})", bounds, name, confidence);
        return handler.ResolveCoordinateSystem(epsg, name, confidence);
    }

    /// <summary>
    /// A header variable's point: the values of group codes 10 and 20 that follow its name.
    /// </summary>
    private static (double X, double Y)? ReadPoint(string content, string variable)
    {
        using var reader = new StringReader(content);
        double? x = null;
        var found = false;
        while (reader.ReadLine() is { } code && reader.ReadLine() is { } value)
        {
            code = code.Trim();
            value = value.Trim();
            if (!found)
            {
                found = code == "9" && value == variable;
                continue;
            }

            if (code == "9" || (code == "0" && value == "ENDSEC"))
            {
                return null;
            }

            if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                continue;
            }

            if (code == "10")
            {
                x = number;
            }
            else if (code == "20" && x is { } px)
            {
                return (px, number);
            }
        }

        return null;
    }
}
