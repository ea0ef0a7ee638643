/*
 * Exposes a Java clustering-algorithm adapter class to .NET as a managed peer. Calls in the
 * managed-to-Java direction go through the shared JNI member table `_members`. Each member
 * forwards to the Java method of the same name, looked up by a "name.signature" key, and converts
 * arguments and results between managed objects and JNI references. Calls in the Java-to-managed
 * direction go through a static `n_` callback for each member, whose delegate is built lazily by a
 * `Get...Handler` method named in that member's `Register` attribute. The callback finds the
 * managed peer from the native `this`, converts the arguments, and calls the virtual managed
 * member, so Java callers reach managed overrides.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>
    /// `DoNotGenerateAcw` means no Java callable wrapper is produced for this type itself, because
    /// the Java class already exists. The type-parameter attribute records the Java bound on `T`,
    /// while the managed members take items as plain `Java.Lang.Object`.
    /// </summary>
    [Register("com/google/maps/android/clustering/algo/ScreenBasedAlgorithmAdapter", DoNotGenerateAcw = true)]
    [global::Java.Interop.JavaTypeParameters(new[] { "T extends com.google.maps.android.clustering.ClusterItem" })]
    public class ScreenBasedAlgorithmAdapter : AbstractAlgorithm, IScreenBasedAlgorithm
    {
        // Used by the runtime to wrap a Java instance that already exists. `transfer` says whether
        // this wrapper takes over the given reference or leaves it with the caller.
        protected ScreenBasedAlgorithmAdapter(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        // Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/constructor[@name='ScreenBasedAlgorithmAdapter' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.clustering.algo.Algorithm']]"
        [Register(".ctor", "(Lcom/google/maps/android/clustering/algo/Algorithm;)V", "")]
        public unsafe ScreenBasedAlgorithmAdapter(global::Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithm? algorithm) : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            // A peer is already attached, so returning here avoids creating a second Java object
            // for this managed instance.
            if (Handle != IntPtr.Zero)
                return;

            try
            {
                // Space for exactly one JNI argument on the stack, so nothing is allocated on the
                // managed heap. The pointer is valid only inside this method.
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                // A null `algorithm` is passed to Java as a null reference (`IntPtr.Zero`). The
                // cast means a non-null argument must be a `Java.Lang.Object` or an
                // `InvalidCastException` is thrown before any JNI call.
                __args[0] = new JniArgumentValue((algorithm == null) ? IntPtr.Zero : ((global::Java.Lang.Object)algorithm).Handle);
                // Passing `this.GetType()` lets a managed subclass get an instance of its own Java
                // class rather than the base adapter class.
                var __r = _members.InstanceMethods.StartCreateInstance("(Lcom/google/maps/android/clustering/algo/Algorithm;)V", this.GetType(), __args);
                // Binds the new Java instance to this managed object and takes ownership of the
                // local reference. This happens before the Java constructor finishes, so the peer
                // is bound when construction completes.
                SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);
                // Runs the Java constructor with the same argument block on the instance bound
                // just above.
                _members.InstanceMethods.FinishCreateInstance("(Lcom/google/maps/android/clustering/algo/Algorithm;)V", this, __args);
            }
            finally
            {
                // Only the raw handle of `algorithm` went to Java. Keeping the managed object
                // reachable until here stops it being collected, and its Java reference released,
                // mid-call.
                global::System.GC.KeepAlive(algorithm);
            }
        }

        // `new` hides the base class's member of the same name, so code asking this type gets the
        // JNI class handle of this Java class, not the base's.
        internal static new IntPtr class_ref
        {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        // One member table per type, keyed by the Java class name. Every invoke in this class
        // looks up its Java method through it by "name.signature" strings.
        static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/clustering/algo/ScreenBasedAlgorithmAdapter", typeof (ScreenBasedAlgorithmAdapter));

        // Hidden from the debugger and from code completion. The runtime reads it to find this
        // type's member table.
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers => _members;

        // The Java class the base peer machinery compares against when choosing how to dispatch
        // calls for this type.
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass => _members.JniPeerType.PeerReference.Handle;

        // The managed counterpart of the threshold class above.
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType => _members.ManagedPeerType;
        
        // Each `cb_` field caches the delegate for one Java-callable member. It stays null until
        // its `Get...Handler` is first asked for it and is then reused, so the wrapper is built
        // once rather than on every registration.
        static global::System.Delegate? cb_getItems;
        static global::System.Delegate? cb_getMaxDistanceBetweenClusteredItems;
        static global::System.Delegate? cb_setMaxDistanceBetweenClusteredItems_I;
        static global::System.Delegate? cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
        static global::System.Delegate? cb_addItems_Ljava_util_Collection_;
        static global::System.Delegate? cb_clearItems;
        static global::System.Delegate? cb_getClusters_F;
        static global::System.Delegate? cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
        static global::System.Delegate? cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
        static global::System.Delegate? cb_removeItems_Ljava_util_Collection_;
        static global::System.Delegate? cb_shouldReclusterOnMapMovement;
        static global::System.Delegate? cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;

#pragma warning disable 0169
        // Named in the `Items` getter's `Register` attribute. The runtime calls it by that name
        // when binding Java's `getItems` to managed code.
        static Delegate GetGetItemsHandler()
        {
            // Lazy creation: the first request builds the marshaling wrapper around `n_GetItems`,
            // and later requests return the cached one.
            if (cb_getItems is null)
                cb_getItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_L) n_GetItems);
            return cb_getItems;
        }

        // Entry point when Java calls `getItems` on this object. `DoNotTransfer` leaves the `this`
        // reference owned by the Java caller.
        static IntPtr n_GetItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Reads the virtual `Items`, so a managed override answers. The result is turned into
            // a new local JNI reference handed back to Java as the return value.
            return global::Android.Runtime.JavaCollection.ToLocalJniHandle (__this.Items);
        }

#pragma warning restore 0169

        public unsafe override global::System.Collections.ICollection Items
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='getItems' and count(parameter)=0]"
            [Register("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
            get
            {
                // `TransferLocalRef` gives the returned local reference to the collection wrapper,
                // so it is not left for this method to release.
                return global::Android.Runtime.JavaCollection.FromJniHandle (_members.InstanceMethods.InvokeVirtualObjectMethod ("getItems.()Ljava/util/Collection;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
            }
        }

#pragma warning disable 0169
        // Registered name for the getter of `MaxDistanceBetweenClusteredItems`, used when Java
        // calls `getMaxDistanceBetweenClusteredItems` on a managed instance.
        static Delegate GetGetMaxDistanceBetweenClusteredItemsHandler()
        {
            if (cb_getMaxDistanceBetweenClusteredItems is null)
                cb_getMaxDistanceBetweenClusteredItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_I) n_GetMaxDistanceBetweenClusteredItems);
            return cb_getMaxDistanceBetweenClusteredItems;
        }

        // An `int` crosses JNI as a plain value, so no reference handling is needed on either
        // side.
        static int n_GetMaxDistanceBetweenClusteredItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            return __this.MaxDistanceBetweenClusteredItems;
        }

        // Handler for the setter half of the same property. It is cached separately from the
        // getter's because Java sees two distinct methods.
        static Delegate GetSetMaxDistanceBetweenClusteredItems_IHandler()
        {
            if (cb_setMaxDistanceBetweenClusteredItems_I is null)
                cb_setMaxDistanceBetweenClusteredItems_I = JNINativeWrapper.CreateDelegate((_JniMarshal_PPI_V) n_SetMaxDistanceBetweenClusteredItems_I);
            return cb_setMaxDistanceBetweenClusteredItems_I;
        }

        static void n_SetMaxDistanceBetweenClusteredItems_I(IntPtr jnienv, IntPtr native__this, int maxDistance)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Goes through the virtual property setter, so a managed override sees values set from
            // Java too.
            __this.MaxDistanceBetweenClusteredItems = maxDistance;
        }

#pragma warning restore 0169

        public unsafe override int MaxDistanceBetweenClusteredItems
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='getMaxDistanceBetweenClusteredItems' and count(parameter)=0]"
            [Register("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler")]
            get
            {
                // The key must match the Java name and JNI signature exactly (`()I` means no
                // arguments, `int` result), or the method lookup fails at call time.
                const string __id = "getMaxDistanceBetweenClusteredItems.()I";
                var __rm = _members.InstanceMethods.InvokeVirtualInt32Method (__id, this, null);
                return __rm;
            }

            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='setMaxDistanceBetweenClusteredItems' and count(parameter)=1 and parameter[1][@type='int']]"
            [Register("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler")]
            set
            {
                const string __id = "setMaxDistanceBetweenClusteredItems.(I)V";
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                // The new value is the only argument, passed by value as a Java `int`.
                __args [0] = new JniArgumentValue (value);
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
            }
        }

#pragma warning disable 0169
        // Handler for `addItem`, which Java declares with a `ClusterItem` parameter and a
        // `boolean` result.
        static Delegate GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ is null)
                cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z) n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // The item reference belongs to the Java caller. The wrapper from `GetObject` does not own
        // it, so nothing here releases it.
        static bool n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<global::Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            // Dispatches to the virtual `AddItem`. Its `bool` result becomes Java's `boolean`
            // return.
            var __ret = __this.AddItem (item);
            return __ret;
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='addItem' and count(parameter)=1 and parameter[1][@type='T']]"
        [Register("addItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public unsafe override bool AddItem(global::Java.Lang.Object item)
        {
            // The signature names `ClusterItem` even though the managed parameter is any
            // `Java.Lang.Object`. The Java method is looked up by this exact string.
            const string __id = "addItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            // Makes a fresh local reference for the call. A null `item` becomes a null reference.
            var native_item = JNIEnv.ToLocalJniHandle (item);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_item);
                // Returns whatever the Java `addItem` reports. This class does not interpret the
                // flag.
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // The local reference from `ToLocalJniHandle` is owned here and is freed even if
                // the call throws, so repeated calls do not fill the thread's local-reference
                // table.
                JNIEnv.DeleteLocalRef (native_item);
                // Keeps `item` reachable until its handle is no longer in use by Java.
                GC.KeepAlive (item);
            }
        }

#pragma warning disable 0169
        // Handler for the bulk `addItems` method taking a `java.util.Collection`.
        static Delegate GetAddItems_Ljava_util_Collection_Handler()
        {
            if (cb_addItems_Ljava_util_Collection_ is null)
                cb_addItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z) n_AddItems_Ljava_util_Collection_);
            return cb_addItems_Ljava_util_Collection_;
        }

        static bool n_AddItems_Ljava_util_Collection_(IntPtr jnienv, IntPtr native__this, IntPtr native_items)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Wraps the Java collection as an `ICollection` without taking ownership of the
            // reference, which still belongs to the caller.
            var items = global::Android.Runtime.JavaCollection.FromJniHandle (native_items, JniHandleOwnership.DoNotTransfer);
            var __ret = __this.AddItems (items);
            return __ret;
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='addItems' and count(parameter)=1 and parameter[1][@type='java.util.Collection']]"
        [Register("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler")]
        public unsafe override bool AddItems(global::System.Collections.ICollection items)
        {
            const string __id = "addItems.(Ljava/util/Collection;)Z";
            // Converts the managed collection to a local JNI reference that this method owns and
            // releases below.
            var native_items = global::Android.Runtime.JavaCollection.ToLocalJniHandle (items);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_items);
                // The `boolean` from Java's `addItems` is passed back unchanged.
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // Released in `finally` for the same reason as in `AddItem`: an exception from the
                // Java call must not leak the local reference.
                JNIEnv.DeleteLocalRef (native_items);
                GC.KeepAlive (items);
            }
        }

#pragma warning disable 0169
        // Handler for `clearItems`, which takes no arguments and returns nothing.
        static Delegate GetClearItemsHandler()
        {
            if (cb_clearItems is null)
                cb_clearItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_V) n_ClearItems);
            return cb_clearItems;
        }

        static void n_ClearItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // The managed override, if any, runs when Java clears this algorithm.
            __this.ClearItems ();
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='clearItems' and count(parameter)=0]"
        [Register("clearItems", "()V", "GetClearItemsHandler")]
        public unsafe override void ClearItems()
        {
            const string __id = "clearItems.()V";
            // No argument block: `null` is passed for a method with no parameters.
            _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
        }

#pragma warning disable 0169
        // Handler for `getClusters`, whose `F` suffix is the JNI code for its single `float`
        // argument.
        static Delegate GetGetClusters_FHandler()
        {
            if (cb_getClusters_F is null)
                cb_getClusters_F = JNINativeWrapper.CreateDelegate((_JniMarshal_PPF_L) n_GetClusters_F);
            return cb_getClusters_F;
        }

        static IntPtr n_GetClusters_F(IntPtr jnienv, IntPtr native__this, float zoom)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Java declares a `Set` return, so the managed result is converted with the set helper
            // rather than the plain collection helper.
            return global::Android.Runtime.JavaSet.ToLocalJniHandle (__this.GetClusters (zoom));
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='getClusters' and count(parameter)=1 and parameter[1][@type='float']]"
        [Register("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler")]
        public unsafe override global::System.Collections.ICollection GetClusters(float zoom)
        {
            // The `Set` return type is part of the lookup key. The managed signature widens it to
            // `ICollection`.
            const string __id = "getClusters.(F)Ljava/util/Set;";
            JniArgumentValue* __args = stackalloc JniArgumentValue [1];
            // The zoom value is passed through unchanged as a Java `float`.
            __args [0] = new JniArgumentValue (zoom);
            // The returned set reference is taken over by the wrapper (`TransferLocalRef`), so
            // this method keeps no reference to release.
            return global::Android.Runtime.JavaSet.FromJniHandle (_members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args).Handle, JniHandleOwnership.TransferLocalRef);
        }

#pragma warning disable 0169
        // Handler for `onCameraChange`, which takes a `CameraPosition` from the Maps model types.
        static Delegate GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler()
        {
            if (cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ is null)
                cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_V) n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_);
            return cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
        }

        static void n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_(IntPtr jnienv, IntPtr native__this, IntPtr native_cameraPosition)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Resolves the managed wrapper for the camera position without taking over the
            // caller's reference.
            var cameraPosition = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.CameraPosition>(native_cameraPosition, JniHandleOwnership.DoNotTransfer)!;
            __this.OnCameraChange (cameraPosition);
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='onCameraChange' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.CameraPosition']]"
        [Register("onCameraChange", "(Lcom/google/android/gms/maps/model/CameraPosition;)V", "GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler")]
        public virtual unsafe void OnCameraChange(global::Android.Gms.Maps.Model.CameraPosition cameraPosition)
        {
            // Declared `virtual` here rather than `override`, so subclasses of this adapter are
            // the ones that can replace it.
            const string __id = "onCameraChange.(Lcom/google/android/gms/maps/model/CameraPosition;)V";
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                // Uses the existing handle of `cameraPosition` directly instead of creating a
                // local reference, so there is nothing to delete afterwards. A null position is
                // sent as a Java null.
                __args [0] = new JniArgumentValue ((cameraPosition == null) ? IntPtr.Zero : ((global::Java.Lang.Object) cameraPosition).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
            } finally {
                // Only the keep-alive is needed in `finally`, since no new reference was created
                // above.
                GC.KeepAlive (cameraPosition);
            }
        }

#pragma warning disable 0169
        // Handler for `removeItem`, mirroring the `addItem` handler with the same parameter and
        // result types.
        static Delegate GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ is null)
                cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z) n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Same conversions as the `addItem` callback: a borrowed `this` and a borrowed item, with
        // the `bool` result returned to Java.
        static bool n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<global::Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            var __ret = __this.RemoveItem (item);
            return __ret;
        }

#pragma warning restore 0169

        // The third `Register` value is the handler method's name, which the runtime looks up when
        // binding Java's `removeItem` to managed code.
        [Register("removeItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public unsafe override bool RemoveItem(global::Java.Lang.Object item)
        {
            const string __id = "removeItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            // Local reference owned by this method for the length of the call, with a null `item`
            // becoming a null reference.
            var native_item = JNIEnv.ToLocalJniHandle (item);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_item);
                // Returns the flag from Java's `removeItem` as is.
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // Freed on every path, including exceptions from the Java side, to keep the
                // local-reference table bounded.
                JNIEnv.DeleteLocalRef (native_item);
                GC.KeepAlive (item);
            }
        }

#pragma warning disable 0169
        // Handler for the bulk `removeItems` method over a `java.util.Collection`.
        static Delegate GetRemoveItems_Ljava_util_Collection_Handler()
        {
            if (cb_removeItems_Ljava_util_Collection_ is null)
                cb_removeItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z) n_RemoveItems_Ljava_util_Collection_);
            return cb_removeItems_Ljava_util_Collection_;
        }

        static bool n_RemoveItems_Ljava_util_Collection_(IntPtr jnienv, IntPtr native__this, IntPtr native_items)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // The collection wrapper borrows the reference. Ownership stays with the Java caller.
            var items = global::Android.Runtime.JavaCollection.FromJniHandle (native_items, JniHandleOwnership.DoNotTransfer);
            var __ret = __this.RemoveItems (items);
            return __ret;
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='removeItems' and count(parameter)=1 and parameter[1][@type='java.util.Collection']]"
        [Register("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler")]
        public unsafe override bool RemoveItems(global::System.Collections.ICollection items)
        {
            const string __id = "removeItems.(Ljava/util/Collection;)Z";
            // The managed collection is turned into a local reference that must be deleted below
            // once Java returns.
            var native_items = global::Android.Runtime.JavaCollection.ToLocalJniHandle (items);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_items);
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // Deleted in `finally` so a failing Java call still releases it.
                JNIEnv.DeleteLocalRef (native_items);
                GC.KeepAlive (items);
            }
        }

#pragma warning disable 0169
        // Handler for `shouldReclusterOnMapMovement`, a no-argument method returning a `boolean`.
        static Delegate GetShouldReclusterOnMapMovementHandler()
        {
            if (cb_shouldReclusterOnMapMovement is null)
                cb_shouldReclusterOnMapMovement = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_Z) n_ShouldReclusterOnMapMovement);
            return cb_shouldReclusterOnMapMovement;
        }

        static bool n_ShouldReclusterOnMapMovement(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Lets a managed override decide the answer when Java asks this object.
            return __this.ShouldReclusterOnMapMovement ();
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='shouldReclusterOnMapMovement' and count(parameter)=0]"
        [Register("shouldReclusterOnMapMovement", "()Z", "GetShouldReclusterOnMapMovementHandler")]
        public virtual unsafe bool ShouldReclusterOnMapMovement()
        {
            // Declared `virtual` rather than `override`, like `OnCameraChange`. The call carries
            // no arguments.
            const string __id = "shouldReclusterOnMapMovement.()Z";
            var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
            return __rm;
        }

#pragma warning disable 0169
        // Handler for `updateItem`, following the same item-in, flag-out shape as `addItem` and
        // `removeItem`.
        static Delegate GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ is null)
                cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z) n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        static bool n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.ScreenBasedAlgorithmAdapter>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<global::Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            // Dispatches to the virtual `UpdateItem`, so a managed override handles updates that
            // come from Java.
            var __ret = __this.UpdateItem (item);
            return __ret;
        }

#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='ScreenBasedAlgorithmAdapter']/method[@name='updateItem' and count(parameter)=1 and parameter[1][@type='T']]"
        [Register("updateItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public unsafe override bool UpdateItem(global::Java.Lang.Object item)
        {
            const string __id = "updateItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            // A new local reference for `item`, owned by this method until the `finally` block.
            var native_item = JNIEnv.ToLocalJniHandle (item);
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (native_item);
                // The Java `boolean` from `updateItem` becomes the managed result without change.
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                return __rm;
            } finally {
                // Released on every exit path. The keep-alive after it holds `item` until Java no
                // longer uses the handle.
                JNIEnv.DeleteLocalRef (native_item);
                GC.KeepAlive (item);
            }
        }
    }
}
