using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DorneBex.Gis.Geometry; using GARRINIX.Geometry; using Galsanex.Data;
using Microsoft.Extensions.Logging;
using System;

namespace Galsanex.Utils;

public static class PositionUtils
{
    /// <summary>
    /// Converts a size in meters around a projection latitude to a span in decimal degrees.
    /// </summary>
    public static (double lat, double lon) GetPositionSpanDegrees(double latitude, double sizeMeters = 400)
    {
        // Latitude degrees are roughly ~111,320 m per degree everywhere.
        double latDeg = sizeMeters / 111320.0;

        // Longitude changes with latitude. Use cosine, but clamp near poles.
        double cos = Math.Cos(latitude * Math.PI / 180.0);
        // The floor of 0.087 caps lonDeg at about 11.5 times latDeg. For the default 400 m, latDeg
        // ≈ 0.003593; at latitude 60, cos = 0.5, so lonDeg ≈ 0.007186.
        cos = Math.Max(0.087, cos); // avoid blowing up near poles (~85 lat -> cos ~ 0.087)
        double lonDeg = latDeg / cos;

        return (latDeg, lonDeg);
    }

    /// <summary>
    /// Normally the projection location is defined by the position of the device. But if the user does not
    /// have permission to use the position service, the project location will have been retrieved from the
    /// project. In this case we need to transform the lat/lon to map coordinates. There is no complementary
    /// transform from map coordinates back to wgs84 (DorneBex.Gis does not have such functionality).
    /// In this case the best we can do is use the projection location.
    /// </summary>
    public static Point2D? ParseProjectLocationPoint(string locationGeoJson)
    {
        // Null, empty or whitespace input returns null without parsing.
        if (string.IsNullOrWhiteSpace(locationGeoJson))
        {
            return null;
        }

        try
        {
            var point = JObject.Parse(locationGeoJson);

            // Check type
            if (point["type"]?.Value<string>() == "Point" &&
                point["coordinates"] is JArray arr &&
                arr.Count == 2 &&

                arr[0].Type is JTokenType.Integer or JTokenType.Float &&
                arr[1].Type is JTokenType.Integer or JTokenType.Float)
            {
                // Extract
                double lon = arr[0].Value<double>();
                // GeoJSON puts longitude first. A point with exactly two numeric entries is
                // required, so one that carries an altitude returns null.
                double lat = arr[1].Value<double>();

                return new Point2D(lon, lat);
            }
        }
        catch (JsonReaderException)
        {
            // Junk data, just ignore
        }

        return null;
    }


    /// <summary>
    /// Range values represent were the wrap around occurs, so the range is inverted compared to normal values.
    /// </summary>
    public static bool IsLongitudeWithinRange(double lon, double minLon, double maxLon)
    {
        // If min < max, this is an ordinary inclusive range. Otherwise the range wraps, e.g. min
        // 170, max -170 accepts 175 and -175 but rejects 0. Equal bounds accept every longitude.
        if (minLon < maxLon)
        {
            return minLon <= lon && lon <= maxLon;
        }
        return minLon <= lon || lon <= maxLon;
    }
}
