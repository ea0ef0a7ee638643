/*
 * Wraps the Java StaticCluster class, a cluster built around a LatLng center that implements
 * ICluster. Managed calls go out as virtual JNI calls through the shared _members table. For each
 * Java method there is also a cached delegate, a handler getter named in the Register attribute
 * and a static n_ callback, so that Java can call a managed subclass that overrides the member.
 * Items, Position and Size read the cluster, while Add and Remove pass one item and return Java's
 * boolean result.
 */
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Interop;
using System;
using System.Collections;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>
    /// DoNotGenerateAcw marks that the Java class already exists, so no Android callable wrapper is
    /// made for this type itself.
    /// </summary>
    [global::Android.Runtime.Register("com/google/maps/android/clustering/algo/StaticCluster", DoNotGenerateAcw=true)]
    [global::Java.Interop.JavaTypeParameters (new string[]{"T extends com.google.maps.android.clustering.ClusterItem"})]
    public class StaticCluster : global::Java.Lang.Object, ICluster {
        // Hides the base class_ref with this class's JNI class handle, taken from _members.
        internal static new IntPtr class_ref {
            get {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers {
            get {
                return _members;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass {
            get {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType {
            get {
                return _members.ManagedPeerType;
            }
        }

        // Used by the runtime to wrap an existing Java object; transfer says whether this wrapper
        // takes over the JNI reference.
        protected StaticCluster (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}


        [global::Android.Runtime.RegisterAttribute (".ctor", "(Lcom/google/android/gms/maps/model/LatLng;)V", "")]
        public unsafe StaticCluster (global::Android.Gms.Maps.Model.LatLng center) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // A handle is already present when the Java side built the object first; creating
            // another Java instance here would leave two.
            if (Handle != IntPtr.Zero)
                return;

            try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    // A null center is passed to Java as a null reference.
                    __args [0] = new JniArgumentValue ((center == null) ? IntPtr.Zero : ((global::Java.Lang.Object) center).Handle);
                    // Passing GetType() rather than the declared type lets a managed subclass get
                    // an instance of its own Java wrapper class.
                    var __r = _members.InstanceMethods.StartCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;)V", GetType (), __args);
                    // The handle is bound to this wrapper before the constructor step finishes,
                    // and the wrapper takes over the local reference.
                    SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
                    _members.InstanceMethods.FinishCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;)V", this, __args);
            } finally {
                // Keeps center alive until the JNI calls that use its raw handle have returned.
                global::System.GC.KeepAlive (center);
            }
        }

        // Cached delegate for Java-to-managed getItems calls, created on the first request and
        // reused afterwards.
        static Delegate? cb_getItems;
#pragma warning disable 0169
        // Found by name from the Register string on Items rather than called from C#; the runtime
        // uses it when a managed subclass is registered with Java.
        static Delegate GetGetItemsHandler ()
        {
            if (cb_getItems == null)
                cb_getItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetItems);
            return cb_getItems;
        }

        // Looks up the managed wrapper for the Java object without taking its reference, reads
        // Items through virtual dispatch so that an override runs, and returns the collection as a
        // new local JNI handle.
        static IntPtr n_GetItems (IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<StaticCluster> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            return JavaCollection.ToLocalJniHandle (__this.Items);
        }
#pragma warning restore 0169

        public virtual unsafe System.Collections.ICollection Items {
            [global::Android.Runtime.Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
            get {
                const string __id = "getItems.()Ljava/util/Collection;";

            try {
                // Dispatches getItems as a virtual Java call with no arguments; the id string
                // joins the method name and the JNI signature, and the member table keys its
                // lookups on that form.
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
                // TransferLocalRef hands the returned local reference to the collection wrapper,
                // so it is not deleted here.
                return JavaCollection.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
            } finally {
            }
            }
        }

        static Delegate? cb_getPosition;
#pragma warning disable 0169
        static Delegate GetGetPositionHandler ()
        {
            if (cb_getPosition == null)
                cb_getPosition = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetPosition);
            return cb_getPosition;
        }

        // Converts the LatLng from Position into a local handle for Java; unlike Items, no
        // collection conversion is needed.
        static IntPtr n_GetPosition (IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<StaticCluster> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            return JNIEnv.ToLocalJniHandle (__this.Position);
        }
#pragma warning restore 0169

        public virtual unsafe global::Android.Gms.Maps.Model.LatLng Position {
            [global::Android.Runtime.Register ("getPosition", "()Lcom/google/android/gms/maps/model/LatLng;", "GetGetPositionHandler")]
            get {
                const string __id = "getPosition.()Lcom/google/android/gms/maps/model/LatLng;";

            try {
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
                // Looks up or creates the LatLng wrapper for the returned reference and takes over
                // that local reference.
                return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLng> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
            } finally {
            }
            }
        }

        static Delegate? cb_getSize;
#pragma warning disable 0169
        static Delegate GetGetSizeHandler ()
        {
            if (cb_getSize == null)
                cb_getSize = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_I) n_GetSize);
            return cb_getSize;
        }

        // Returns Size directly, because an int crosses JNI without a handle.
        static int n_GetSize (IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<StaticCluster> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            return __this.Size;
        }
#pragma warning restore 0169

        public virtual unsafe int Size {
            [global::Android.Runtime.Register ("getSize", "()I", "GetGetSizeHandler")]
            get {
                const string __id = "getSize.()I";

            try {
                var __rm = _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
                return __rm;
            } finally {
            }
            }
        }

        static Delegate? cb_add_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
        static Delegate GetAdd_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
        {
            if (cb_add_Lcom_google_maps_android_clustering_ClusterItem_ == null)
                cb_add_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_Add_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_add_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Both this and the item arrive as borrowed handles; the item is wrapped as
        // Java.Lang.Object because the Java type parameter is erased.
        static bool n_Add_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_t)
        {
            var __this = global::Java.Lang.Object.GetObject<StaticCluster> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var t = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_t, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.Add (t);
            return __ret;
        }
#pragma warning restore 0169

        [global::Android.Runtime.Register ("add", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetAdd_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public virtual unsafe bool Add (global::Java.Lang.Object t)
        {
            const string __id = "add.(Lcom/google/maps/android/clustering/ClusterItem;)Z";

            // Creates a local reference for t that this method owns and must release.
            IntPtr native_t = JNIEnv.ToLocalJniHandle (t);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_t);
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // Deleting the local reference even when the call throws keeps it from piling up
                // in the JNI local reference table; KeepAlive stops t from being collected while
                // its handle is in use.
                JNIEnv.DeleteLocalRef (native_t);
                global::System.GC.KeepAlive (t);
            }
        }

        static Delegate? cb_remove_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
        static Delegate GetRemove_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
        {
            if (cb_remove_Lcom_google_maps_android_clustering_ClusterItem_ == null)
                cb_remove_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_Remove_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_remove_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Mirrors the add callback but calls Remove.
        static bool n_Remove_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_t)
        {
            var __this = global::Java.Lang.Object.GetObject<StaticCluster> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var t = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_t, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.Remove (t);
            return __ret;
        }
#pragma warning restore 0169

        [global::Android.Runtime.Register ("remove", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetRemove_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public virtual unsafe bool Remove (global::Java.Lang.Object t)
        {
            const string __id = "remove.(Lcom/google/maps/android/clustering/ClusterItem;)Z";

            // Handles references the same way as Add: a local reference is created here and
            // deleted in finally.
            IntPtr native_t = JNIEnv.ToLocalJniHandle (t);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_t);
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                JNIEnv.DeleteLocalRef (native_t);
                global::System.GC.KeepAlive (t);
            }
        }

        // Member table for the Java StaticCluster class, shared by every member above; JNI method
        // IDs are resolved from the id strings through it.
        private static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/StaticCluster", typeof (StaticCluster));
    }
}
