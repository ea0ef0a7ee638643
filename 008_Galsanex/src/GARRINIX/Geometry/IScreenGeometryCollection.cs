using System.Collections.Generic;
using Galsanex.ViewModel.Map;

namespace GARRINIX.Geometry
{
    /// <summary>
    /// A map layer's screen geometries that can be hit-tested: the ones within the tolerance of a
    /// geographic position (e.g. where the user tapped).
    /// </summary>
    public interface IScreenGeometryCollection
    {
        IEnumerable<ScreenGeometryViewModel> FindGeometryForPosition(Point2D position, double toleranceInMeters);
    }
}
