/*
 * A MarkerManager that, when a marker is removed from the map, calls CancelGlide on it, performs
 * the base removal, then tells an optional listener.
 */
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;

namespace Galsanex.Droid.Map
{
    internal sealed class SmartMarkerManager : MarkerManager
    {
        private IOnMarkerRemovedListener _listener;

        public SmartMarkerManager(GoogleMap map)
            : base(map)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Dropping the listener on disposal stops further removal callbacks.
                _listener = null;
            }

            base.Dispose(disposing);
        }

        public void SetOnMarkerRemovedListener(IOnMarkerRemovedListener listener)
        {
            _listener = listener;
        }

        protected override void RemoveObjectFromMap(Marker marker)
        {
            marker.CancelGlide();
            base.RemoveObjectFromMap(marker);
            _listener?.MarkerRemoved(marker);
        }

        public interface IOnMarkerRemovedListener
        {
            void MarkerRemoved(Marker marker);
        }
    }
}
