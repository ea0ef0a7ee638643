/*
 * Declares the read-only C# view of a Java cluster: the items grouped in it, the LatLng it sits at
 * and how many it holds. Each getter is bound to its Java method through a Register attribute
 * whose handler lives on IClusterInvoker. That lets callers use both Java objects wrapped in C#
 * and C# types that implement the interface.
 */
using Android.Gms.Maps.Model;
using Android.Runtime;
using System;
using System.Collections;

namespace Android.Gms.Maps.Utils.Clustering
{
    // Metadata.xml XPath interface reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='Cluster']"
    [Register ("com/google/maps/android/clustering/Cluster", "", "Android.Gms.Maps.Utils.Clustering.IClusterInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T extends com.google.maps.android.clustering.ClusterItem"})]
    public interface ICluster : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {

        // Items comes back as a java.util.Collection without an element type, because the Java
        // type parameter is erased.
        global::System.Collections.ICollection Items
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='Cluster']/method[@name='getItems' and count(parameter)=0]"
            [Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler:Android.Gms.Maps.Utils.Clustering.IClusterInvoker, Android.Maps.Utils")]
            get;
        }

        LatLng Position
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='Cluster']/method[@name='getPosition' and count(parameter)=0]"
            [Register ("getPosition", "()Lcom/google/android/gms/maps/model/LatLng;", "GetGetPositionHandler:Android.Gms.Maps.Utils.Clustering.IClusterInvoker, Android.Maps.Utils")]
            get;
        }

        // Size is read separately from Items as a plain Java int, so getting a count needs no
        // collection conversion.
        int Size
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='Cluster']/method[@name='getSize' and count(parameter)=0]"
            [Register ("getSize", "()I", "GetGetSizeHandler:Android.Gms.Maps.Utils.Clustering.IClusterInvoker, Android.Maps.Utils")]
            get;
        }
    }
}
