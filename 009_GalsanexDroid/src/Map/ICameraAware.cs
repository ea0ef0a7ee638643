/*
 * Callbacks for each Google Maps camera position change and the idle notification.
 */
using Android.Gms.Maps.Model;

namespace Galsanex.Droid.Map;

internal interface ICameraAware
{
    void OnCameraChange(CameraPosition cameraPosition);

    void OnCameraIdle();
}
