/*
 * Declares the C# view of a Java cluster renderer. It has lifecycle calls for being added and
 * removed, a call that passes in a set of clusters, an animation switch and duration, and setters
 * for six click and info-window listeners. The listener parameters are interfaces nested in
 * ClusterManager. Every member maps through Register to a Java method and to a handler on
 * IClusterRendererInvoker, and the Java type parameter T is erased.
 */
using Android.Gms.Maps;
using Android.Runtime;
using System.Collections;

namespace Android.Gms.Maps.Utils.Clustering.View
{
    // No Metadata.xml XPath interface reference for: com/google/maps/android/clustering/view/ClusterRenderer
    [Register ("com/google/maps/android/clustering/view/ClusterRenderer", "", "Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T extends com.google.maps.android.clustering.ClusterItem"})]
    public interface IClusterRenderer : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {

        // OnAdd and OnRemove take no arguments and return nothing, as their ()V signatures show.
        [Register ("onAdd", "()V", "GetOnAddHandler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void OnAdd ();

        // The Java parameter is a java.util.Set, passed in as a non-generic ICollection.
        [Register ("onClustersChanged", "(Ljava/util/Set;)V", "GetOnClustersChanged_Ljava_util_Set_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void OnClustersChanged (global::System.Collections.ICollection p0);

        [Register ("onRemove", "()V", "GetOnRemoveHandler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void OnRemove ();

        [Register ("setAnimation", "(Z)V", "GetSetAnimation_ZHandler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetAnimation (bool p0);

        // The duration is a Java long (J), so it maps to a C# long rather than an int;
        // SetAnimation above takes a Java boolean (Z).
        [Register ("setAnimationDuration", "(J)V", "GetSetAnimationDuration_JHandler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetAnimationDuration (long p0);

        // Each setter takes one ClusterManager listener interface, and its JNI signature names the
        // matching nested Java type with a $ separator, as in
        // ClusterManager$OnClusterClickListener.
        [Register ("setOnClusterClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterClickListener;)V", "GetSetOnClusterClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterClickListener p0);

        [Register ("setOnClusterInfoWindowClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterInfoWindowClickListener;)V", "GetSetOnClusterInfoWindowClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterInfoWindowClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterInfoWindowClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterInfoWindowClickListener p0);

        // Long-click listeners have their own setters, separate from the click and info-window
        // click ones.
        [Register ("setOnClusterInfoWindowLongClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterInfoWindowLongClickListener;)V", "GetSetOnClusterInfoWindowLongClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterInfoWindowLongClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterInfoWindowLongClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterInfoWindowLongClickListener p0);

        // The three item-level setters mirror the three cluster-level ones, and each is bound to
        // its own Java method.
        [Register ("setOnClusterItemClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterItemClickListener;)V", "GetSetOnClusterItemClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterItemClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterItemClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterItemClickListener p0);

        [Register ("setOnClusterItemInfoWindowClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterItemInfoWindowClickListener;)V", "GetSetOnClusterItemInfoWindowClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterItemInfoWindowClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterItemInfoWindowClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterItemInfoWindowClickListener p0);

        [Register ("setOnClusterItemInfoWindowLongClickListener", "(Lcom/google/maps/android/clustering/ClusterManager$OnClusterItemInfoWindowLongClickListener;)V", "GetSetOnClusterItemInfoWindowLongClickListener_Lcom_google_maps_android_clustering_ClusterManager_OnClusterItemInfoWindowLongClickListener_Handler:Android.Gms.Maps.Utils.Clustering.View.IClusterRendererInvoker, Android.Maps.Utils")]
        void SetOnClusterItemInfoWindowLongClickListener (global::Android.Gms.Maps.Utils.Clustering.ClusterManager.IOnClusterItemInfoWindowLongClickListener p0);
    }
}
