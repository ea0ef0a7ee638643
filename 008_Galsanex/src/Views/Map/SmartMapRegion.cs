using GARRINIX.Geometry;

namespace Galsanex.Views.Map
{
    /// <summary>
    /// Represents a "smart" (i.e., intelligent) request to move the user's focus on the map.
    /// </summary>
    /// <param name="Center">
    /// The point which should be the new center of the map's view port.
    /// </param>
    /// <param name="Zoom">
    /// Indicates the new zoom level of the view port.
    /// </param>
    /// <param name="Tilt">
    /// The new tilt of the device's camera used to display the view port of the map,
    /// where <c>0</c> is straight down toward the center of the Earth
    /// and <c>90</c> indicates directly at
    /// the landscape at the horizon.
    /// </param>
    /// <param name="Bearing">
    /// The new bearing (i.e., compass direction) viewed by the view port
    /// rotating around the <paramref name="Center" />,
    /// where <c>0</c> is directly north (i.e., the top of the screen),
    /// <c>90</c> indicates directly east (i.e., the right side of the screen), and so forth.
    /// </param>
    /// <param name="Animate">
    /// Indicates whether the transition from the current map view to the new one specified by this request
    /// should be animated (<c>true</c>) or immediate (<c>false</c>).
    /// </param>
    public record SmartMapRegion(Point2D Center, double? Zoom = null, double? Tilt = null, double? Bearing = null, bool Animate = true);
}
