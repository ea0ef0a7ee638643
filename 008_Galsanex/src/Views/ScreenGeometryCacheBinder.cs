using DynamicData.Binding;
using GARRINIX.Geometry;
using System.Collections.Generic;
using System.Linq;
using Galsanex.ViewModel.Map;

namespace Galsanex.Views
{
    /// <summary>
    /// Cache control that provides a list of screen geometries as well as finding a list of relevant
    /// screen geometries based on a geographic position using the screen geometry position.
    /// </summary>
    public abstract class ScreenGeometryCacheBinder : ObservableCollectionBinder<ScreenGeometryViewModel>, IScreenGeometryCollection
	{
        /// <summary>
        /// Shared constant for subclasses; it is not used by the members shown here.
        /// </summary>
        protected const int MinimumGeometryCountForLoading = 10;

        protected IList<ScreenGeometryViewModel> Geometries => _geometries;
        private readonly List<ScreenGeometryViewModel> _geometries = new List<ScreenGeometryViewModel>();

        /// <summary>
        /// Returns each geometry closer than the tolerance, using a strict less-than test. The
        /// query is lazy, so it runs over the list as it stands when enumerated.
        /// </summary>
        public virtual IEnumerable<ScreenGeometryViewModel> FindGeometryForPosition(Point2D position, double toleranceInMeters)
        {
            return _geometries.Where(g => g.GetPosition().DistanceTo(position).Meters < toleranceInMeters);
        }
    }
}
