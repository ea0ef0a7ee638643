/*
 * Extends the clustering algorithm contract with two screen-dependent calls: OnCameraChange passes
 * a CameraPosition from the map to the algorithm, and ShouldReclusterOnMapMovement returns a Java
 * boolean. Both route through IScreenBasedAlgorithmInvoker handlers, and the IAlgorithm members
 * are inherited unchanged.
 */
using Android.Gms.Maps.Model;
using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    // No Metadata.xml XPath interface reference for: com/google/maps/android/clustering/algo/ScreenBasedAlgorithm
    [Register ("com/google/maps/android/clustering/algo/ScreenBasedAlgorithm", "", "Android.Gms.Maps.Utils.Clustering.Algorithm.IScreenBasedAlgorithmInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T extends com.google.maps.android.clustering.ClusterItem"})]
    public interface IScreenBasedAlgorithm : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable, IAlgorithm {

        [Register ("onCameraChange", "(Lcom/google/android/gms/maps/model/CameraPosition;)V", "GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IScreenBasedAlgorithmInvoker, Android.Maps.Utils")]
        void OnCameraChange (CameraPosition p0);

        // Takes no arguments; the ()Z signature returns a boolean.
        [Register ("shouldReclusterOnMapMovement", "()Z", "GetShouldReclusterOnMapMovementHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IScreenBasedAlgorithmInvoker, Android.Maps.Utils")]
        bool ShouldReclusterOnMapMovement ();
    }
}
