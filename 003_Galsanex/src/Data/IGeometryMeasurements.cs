using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Units;
using Microsoft.Datasync.Client;
using Galsanex.Extensions;
using Galsanex.Storage.Model.MetaData;
using JSDistanceUnits = GARRINIX.Units.DistanceUnits;
using PointGeom = GARRINIX.Geometry.Point;
using LineGeom = GARRINIX.Geometry.LineString;
using PolygonGeom = GARRINIX.Geometry.Polygon;

namespace Galsanex.Data
{
    public interface IGeometryMeasurements
    {
        /// <summary>
        /// By default the output includes every display part; pass other flags to trim it.
        /// </summary>
        string GetDisplayValue(IGeometry geometry, Galsanex.Data.GeometryDisplayOptions displayOptions = GeometryDisplayOptions.Default);
        GeoDistance GetLength(IGeometry geometry);
        double GetArea(IGeometry geometry);
    }
}
