/*
 * Declares the C# face of a Java clustering algorithm: items are added, updated, removed or
 * cleared, clusters are requested for a float argument, and a maximum clustering distance can be
 * read and set. Each member's Register attribute ties it to a Java method name and JNI signature,
 * and names the connector handler on IAlgorithmInvoker in the Android.Maps.Utils assembly, which
 * routes calls between the two runtimes. Because the Java type parameter T is erased, single items
 * appear as Java.Lang.Object and collections as a non-generic ICollection.
 */
using Android.Runtime;
using System.Collections;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    // No Metadata.xml XPath interface reference for: com/google/maps/android/clustering/algo/Algorithm
    [Register ("com/google/maps/android/clustering/algo/Algorithm", "", "Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker")]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T extends com.google.maps.android.clustering.ClusterItem"})]
    public interface IAlgorithm : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {

        // Maps to getItems, whose JNI signature returns a java.util.Collection, so the items
        // surface here without an element type.
        global::System.Collections.ICollection Items
        {
            [Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
            get;
        }

        // The getter and setter bind separately, to getMaxDistanceBetweenClusteredItems and
        // setMaxDistanceBetweenClusteredItems, and both carry a plain Java int.
        int MaxDistanceBetweenClusteredItems {
            [Register ("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
            get;
            [Register ("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
            set;
        }

        // The C# parameter is Java.Lang.Object, but the JNI signature expects a ClusterItem, so
        // the object passed should implement that Java interface; the result is the Java boolean.
        [Register ("addItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        bool AddItem (Java.Lang.Object p0);

        [Register ("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        bool AddItems (global::System.Collections.ICollection p0);

        [Register ("clearItems", "()V", "GetClearItemsHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        void ClearItems ();

        // The Java method takes one float and returns a java.util.Set, exposed here as an
        // ICollection.
        [Register ("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        global::System.Collections.ICollection GetClusters (float p0);

        // Lock and Unlock bind Java lock() and unlock(); both take and return nothing.
        [Register ("lock", "()V", "GetLockHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        void Lock ();

        [Register ("removeItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        bool RemoveItem (Java.Lang.Object p0);

        [Register ("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        bool RemoveItems (global::System.Collections.ICollection p0);

        [Register ("unlock", "()V", "GetUnlockHandler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        void Unlock ();

        [Register ("updateItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler:Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithmInvoker, Android.Maps.Utils")]
        bool UpdateItem (Java.Lang.Object p0);
    }
}
