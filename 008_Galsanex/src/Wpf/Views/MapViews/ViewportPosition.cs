using System;
using System.Windows;
using MapControl;

namespace Galsanex.Wpf.Views.MapViews
{
    /// <summary>
    /// This struct captures relevant information about the view/viewport/zoom level of an element in a map. 
    /// This is useful for an element like a CircleView, where the visible radius is dependent on the zoom level and
    /// the view level (lat/long). Additionally, the render size is stored, and becomes relevant if the window size
    /// changes as it may impact the visible portion of the map.
    /// To notify elements in a map that their viewport position has changed, use `MapPanel.InvalidateViewport()`.
    /// Ultimately, this struct is useful as an easy equality check if the view/level/size of a map has changed.
    /// </summary>
    public struct ViewportPosition : IEquatable<ViewportPosition>
    {
        /// <summary>
        /// A default instance has a null Center. The static Equals compares null centers without
        /// throwing.
        /// </summary>
        public bool Equals(ViewportPosition other)
        {
            return Equals(Center, other.Center) && MapRenderSize.Equals(other.MapRenderSize) && ZoomLevel.Equals(other.ZoomLevel) && ElementRenderSize.Equals(other.ElementRenderSize);
        }

        public override bool Equals(object obj)
        {
            return obj is ViewportPosition other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // ElementRenderSize is left out of the hash. This stays consistent with Equals,
                // because equal values still hash alike.
                var hashCode = (Center != null ? Center.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MapRenderSize.GetHashCode();
                hashCode = (hashCode * 397) ^ ZoomLevel.GetHashCode();
                return hashCode;
            }
        }

        /// <summary>
        /// Value equality lets GetCurrentBounds detect any pan, zoom or resize with a single
        /// comparison.
        /// </summary>
        public static bool operator ==(ViewportPosition left, ViewportPosition right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(ViewportPosition left, ViewportPosition right)
        {
            return !left.Equals(right);
        }

        #region Constructors 

        public ViewportPosition(Location center, Size mapRenderSize, double zoomLevel, Size elementRenderSize)
        {
            Center = center;
            MapRenderSize = mapRenderSize;
            ZoomLevel = zoomLevel;
            ElementRenderSize = elementRenderSize;
        }

        #endregion

        #region Properties

        public Location Center { get; }
        public Size MapRenderSize { get; }
        public double ZoomLevel { get; }
        public Size ElementRenderSize { get; }

        #endregion
    }
}
