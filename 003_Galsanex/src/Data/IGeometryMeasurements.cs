/*
 * Contract that formats a geometry as display text under chosen options and measures its length or
 * area, each of which may be null.
 */
using GARRINIX;
using GARRINIX.Geometry;
using GARRINIX.Units;
using DorneBex.Gis.Units;
using Galsanex.Storage.Model.MetaData;

namespace Galsanex.Data
{
    public interface IGeometryMeasurements
    {
        string GetDisplayValue(IGeometry geometry, Galsanex.Data.GeometryDisplayOptions displayOptions = GeometryDisplayOptions.Default);
        GeoDistance? GetLength(IGeometry geometry);
        Area? GetArea(IGeometry geometry);
    }
}
