/*
 * Builds display strings for lines and polygons. Lengths and areas come from the measurement
 * service when one is given; only lines fall back to planar distance without one.
 */
using System.Collections.Generic;
using Galsanex;
using Galsanex.Model;
using Galsanex.Properties;
using GARRINIX.Geometry;
using Galsanex.Data;

namespace DorneBex.Gis.Geometry
{
	public static class GisExtensions
	{
		public static (string DisplayValue, string VertexOrPointCountDisplayValue)
			GetLineDisplayValue(this IReadOnlyList<Point2D> line, IAppSettings appSettings,
				IGeometryMeasurements geometryMeasurements = null)
		{
			if (line is null)
			{
				return (null, null);
			}

			// Two identical points are shown as a single vertex with an empty count.
			if (line.Count == 2 && line[0] == line[1])
			{
				return (string.Format(StringResources.GisExtensions_VertexFormat, 1), string.Empty);
			}

			Line2D tempLine = new Line2D(line);
			// Uses the measurement service length when the service is present and returns a value;
			// otherwise it uses the planar Distance, and the result is formatted with the distance
			// prefix.
			string distance = (geometryMeasurements?.GetLength(tempLine) ?? tempLine.Distance)
				.GetDistanceDisplayValue(appSettings, "distance: ");
			string vertexCount = string.Format(StringResources.GisExtensions_VerticesFormat, line.Count);

			return (distance, vertexCount);
		}

		/// <summary>
		/// Perimeter and area of the polygon as the measurement service gives them, in the preferred
		/// units; null without a service or when it cannot measure the polygon.
		/// </summary>
		public static string GetPolygonDisplayValue(this Polygon2D polygon, IAppSettings appSettings,
			IGeometryMeasurements geometryMeasurements) => GetPolygonDisplayValue((IGeometry)polygon, appSettings, geometryMeasurements);

		public static string GetPolygonDisplayValue(this Polygon3D polygon, IAppSettings appSettings,
			IGeometryMeasurements geometryMeasurements) => GetPolygonDisplayValue((IGeometry)polygon, appSettings, geometryMeasurements);

		private static string GetPolygonDisplayValue(IGeometry polygon, IAppSettings appSettings,
			IGeometryMeasurements geometryMeasurements)
		{
			// Returns null if the polygon is null, if there is no service, or if either the
			// perimeter or the area comes back null.
			if (polygon is null
				|| geometryMeasurements?.GetLength(polygon) is not { } perimeter
				|| geometryMeasurements.GetArea(polygon) is not { } area)
			{
				return null;
			}

			return perimeter.GetPolygonDisplayValue(appSettings, area);
		}
	}
}
