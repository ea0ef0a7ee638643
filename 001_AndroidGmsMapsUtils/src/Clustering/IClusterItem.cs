/*
 * Declares what a Java clustering item exposes to C#: its LatLng position and two strings, a title
 * and a snippet. Unlike the cluster and algorithm interfaces it has no Java type parameter, and
 * its getters route through IClusterItemInvoker handlers.
 */
using Android.Gms.Maps.Model;
using Android.Runtime;
using System;

namespace Android.Gms.Maps.Utils.Clustering
{
    // Metadata.xml XPath interface reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='ClusterItem']"
    [Register ("com/google/maps/android/clustering/ClusterItem", "", "Android.Gms.Maps.Utils.Clustering.IClusterItemInvoker")]
    public interface IClusterItem : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {

        /// <summary>
        /// Maps to getPosition, which takes no arguments and returns the Java LatLng type.
        /// </summary>
        LatLng Position
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='ClusterItem']/method[@name='getPosition' and count(parameter)=0]"
            [Register ("getPosition", "()Lcom/google/android/gms/maps/model/LatLng;", "GetGetPositionHandler:Android.Gms.Maps.Utils.Clustering.IClusterItemInvoker, Android.Maps.Utils")]
            get;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='ClusterItem']/method[@name='getSnippet' and count(parameter)=0]"
        string Snippet {
            // Snippet and Title each take no arguments and return a java.lang.String, which
            // surfaces as a C# string.
            [Register ("getSnippet", "()Ljava/lang/String;", "GetGetSnippetHandler:Android.Gms.Maps.Utils.Clustering.IClusterItemInvoker, Android.Maps.Utils")]
            get;
        }

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering']/interface[@name='ClusterItem']/method[@name='getTitle' and count(parameter)=0]"
        string Title {
            [Register ("getTitle", "()Ljava/lang/String;", "GetGetTitleHandler:Android.Gms.Maps.Utils.Clustering.IClusterItemInvoker, Android.Maps.Utils")]
            get;
        }
    }
}
