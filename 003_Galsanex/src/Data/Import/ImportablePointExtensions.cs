using GARRINIX.Positioning;
using GeoJSON.Net.Geometry;
using Galsanex.ViewModel.Map;

namespace Galsanex.Data.Import
{
    public static class ImportablePointExtensions
    {
        /// <summary>
        /// The bounds of a point are the point itself.
        /// </summary>
        public static GeographicBoundingBox GetBounds(this Point point)
        {
            var position = point.Coordinates;
            return new GeographicBoundingBox(position.Latitude, position.Longitude, position.Latitude, position.Longitude);
        }

        /// <summary>
        /// Latitude, longitude and sea-level altitude; an unknown altitude is left out.
        /// </summary>
        public static Point ToPoint(this GnssPosition position)
        {
            var altitude = double.IsNaN(position.SeaLevelAltitude) ? (double?)null : position.SeaLevelAltitude;
            return new Point(new Position(position.Latitude, position.Longitude, altitude));
        }
    }
}
