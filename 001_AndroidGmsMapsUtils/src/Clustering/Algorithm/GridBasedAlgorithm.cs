/*
 * Exposes a Java grid-based map-clustering algorithm to .NET and lets Java call back into .NET
 * overrides of it. Each Java method has two halves. A public managed member calls the Java method
 * through the shared static _members table, keyed by name-and-signature strings. A static n_
 * callback, reached through a lazily cached delegate named in the member's Register attribute,
 * finds the managed peer and calls that member. Object arguments become local JNI references that
 * are deleted in finally blocks, and returned objects are taken over with TransferLocalRef so
 * their wrappers own and free them.
 */
using Android.Runtime;
using Java.Interop;
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
    /// <summary>
    /// Binds this managed type to the named Java class; DoNotGenerateAcw = true means no Java
    /// callable wrapper is produced for this type itself, since the Java class already exists.
    /// </summary>
    [global::Android.Runtime.Register("com/google/maps/android/clustering/algo/GridBasedAlgorithm", DoNotGenerateAcw = true)]
    [global::Java.Interop.JavaTypeParameters(new string[] { "T extends com.google.maps.android.clustering.ClusterItem" })]
    public class GridBasedAlgorithm : global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm
    {
        // Shared by every member below: it holds the Java class reference and looks up methods by
        // the id strings, so each id must match the Java name and JNI signature exactly or the
        // lookup fails at runtime.
        static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/clustering/algo/GridBasedAlgorithm", typeof(GridBasedAlgorithm));

        // Hides the base class_ref with the handle of this Java class rather than the base's.
        internal static new IntPtr class_ref
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get
            {
                return _members;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get
            {
                return _members.ManagedPeerType;
            }
        }

        // Used when wrapping an existing Java object; transfer states whether this wrapper takes
        // ownership of javaReference or must leave it to the caller.
        protected GridBasedAlgorithm(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }

        [Register(".ctor", "()V", "")]
        public unsafe GridBasedAlgorithm() : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            if (Handle != IntPtr.Zero)
                return;

            const string __id = "()V";
            // GetType() is passed so a managed subclass gets an instance of its own Java wrapper
            // class, not of the base Java class.
            var __r = _members.InstanceMethods.StartCreateInstance(__id, GetType(), null);
            // The handle is bound to this wrapper before FinishCreateInstance so the finished Java
            // object already maps back to this managed instance.
            SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);
            _members.InstanceMethods.FinishCreateInstance(__id, this, null);
        }

        // Cached once per process on first request and reused afterwards, so every registration
        // shares one delegate for getItems.
        static Delegate? cb_getItems;
#pragma warning disable 0169
        // Named in the Items getter's Register attribute; supplies the native entry point when
        // Java methods are registered for a managed subclass.
        static Delegate GetGetItemsHandler()
        {
            if (cb_getItems == null)
                cb_getItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_L)n_GetItems);
            return cb_getItems;
        }

        // Java calls this with its own reference to the object; DoNotTransfer leaves that
        // reference owned by Java while the managed peer is looked up, and the result goes back as
        // a fresh local reference for Java to own.
        static IntPtr n_GetItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Reads the property through normal C# dispatch, so a managed subclass's override of
            // Items is what Java receives.
            var __ret = __this.Items;
            return global::Android.Runtime.JavaCollection.ToLocalJniHandle(__ret);
        }
#pragma warning restore 0169

        public override unsafe global::System.Collections.ICollection Items
        {
            [Register("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
            get
            {
                const string __id = "getItems.()Ljava/util/Collection;";
                // TransferLocalRef hands the returned local reference to the collection wrapper,
                // which frees it; the result is a view over the Java collection.
                return global::Android.Runtime.JavaCollection.FromJniHandle(_members.InstanceMethods.InvokeVirtualObjectMethod(__id, this, null).Handle, JniHandleOwnership.TransferLocalRef)!;
            }
        }

        // Cached callback delegate for the Java getter of the maximum clustering distance.
        static Delegate? cb_getMaxDistanceBetweenClusteredItems;
#pragma warning disable 0169
        static Delegate GetGetMaxDistanceBetweenClusteredItemsHandler()
        {
            if (cb_getMaxDistanceBetweenClusteredItems == null)
                cb_getMaxDistanceBetweenClusteredItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_I)n_GetMaxDistanceBetweenClusteredItems);
            return cb_getMaxDistanceBetweenClusteredItems;
        }

        // The int crosses JNI as a primitive, so there is no handle conversion or reference
        // cleanup, unlike the object-returning callbacks.
        static int n_GetMaxDistanceBetweenClusteredItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var __ret = __this.MaxDistanceBetweenClusteredItems;
            return __ret;
        }
#pragma warning restore 0169

        static Delegate? cb_setMaxDistanceBetweenClusteredItems_I;
#pragma warning disable 0169
        static Delegate GetSetMaxDistanceBetweenClusteredItems_IHandler()
        {
            if (cb_setMaxDistanceBetweenClusteredItems_I == null)
                cb_setMaxDistanceBetweenClusteredItems_I = JNINativeWrapper.CreateDelegate((_JniMarshal_PPI_V)n_SetMaxDistanceBetweenClusteredItems_I);
            return cb_setMaxDistanceBetweenClusteredItems_I;
        }

        // Java-side entry for the setter; assigning the property runs any managed override of the
        // setter.
        static void n_SetMaxDistanceBetweenClusteredItems_I(IntPtr jnienv, IntPtr native__this, int maxDistance)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            __this.MaxDistanceBetweenClusteredItems = maxDistance;
        }
#pragma warning restore 0169

        // The getter and setter map to two separate Java methods, each with its own registered
        // handler.
        public override unsafe int MaxDistanceBetweenClusteredItems
        {
            [Register("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler")]
            get
            {
                const string __id = "getMaxDistanceBetweenClusteredItems.()I";
                int __rm = _members.InstanceMethods.InvokeVirtualInt32Method(__id, this, null);
                return __rm;
            }

            [Register("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler")]
            set
            {
                const string __id = "setMaxDistanceBetweenClusteredItems.(I)V";
                // One stack slot is enough for the single int argument; stack memory is valid
                // because the Java call completes before the method returns.
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(value);
                _members.InstanceMethods.InvokeVirtualVoidMethod(__id, this, __args);
            }
        }

        // Cached callback delegate for Java's addItem; all delegates for methods taking one object
        // and returning boolean share the same marshal shape.
        static Delegate? cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
        static Delegate GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
                cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z)n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Wraps the incoming item as a plain Java.Lang.Object without taking ownership, then
        // returns the managed AddItem result to Java as a JNI boolean.
        static bool n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.AddItem(item);
            return __ret;
        }
#pragma warning restore 0169

        [Register("addItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public override unsafe bool AddItem(global::Java.Lang.Object item)
        {
            const string __id = "addItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            // Creates a local reference that this method owns and must delete.
            IntPtr native_item = JNIEnv.ToLocalJniHandle(item);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_item);
                bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __args);
                return __rm;
            }
            finally
            {
                // Runs even if the Java call throws, so the local reference is always released;
                // leaked local references would pile up in the JNI local reference table.
                JNIEnv.DeleteLocalRef(native_item);
                // Keeps item reachable until the Java call has finished, so the garbage collector
                // cannot collect it and release its Java reference while the call is in progress.
                global::System.GC.KeepAlive(item);
            }
        }

        static Delegate? cb_addItems_Ljava_util_Collection_;
#pragma warning disable 0169
        static Delegate GetAddItems_Ljava_util_Collection_Handler()
        {
            if (cb_addItems_Ljava_util_Collection_ == null)
                cb_addItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z)n_AddItems_Ljava_util_Collection_);
            return cb_addItems_Ljava_util_Collection_;
        }

        // Presents the incoming java.util.Collection to managed code as an ICollection wrapper
        // that does not own the reference.
        static bool n_AddItems_Ljava_util_Collection_(IntPtr jnienv, IntPtr native__this, IntPtr native_items)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var items = global::Android.Runtime.JavaCollection.FromJniHandle(native_items, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.AddItems(items);
            return __ret;
        }
#pragma warning restore 0169

        [Register("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler")]
        public override unsafe bool AddItems(global::System.Collections.ICollection items)
        {
            const string __id = "addItems.(Ljava/util/Collection;)Z";
            // Converts the .NET collection into a Java collection reference that this method owns
            // and releases in finally.
            IntPtr native_items = global::Android.Runtime.JavaCollection.ToLocalJniHandle(items);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_items);
                bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __args);
                return __rm;
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_items);
                global::System.GC.KeepAlive(items);
            }
        }

        // Cached callback delegate for Java's clearItems.
        static Delegate? cb_clearItems;
#pragma warning disable 0169
        static Delegate GetClearItemsHandler()
        {
            if (cb_clearItems == null)
                cb_clearItems = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_V)n_ClearItems);
            return cb_clearItems;
        }

        // Java-side entry for clearItems; since it returns void, nothing needs converting back to
        // Java.
        static void n_ClearItems(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            __this.ClearItems();
        }
#pragma warning restore 0169

        [Register("clearItems", "()V", "GetClearItemsHandler")]
        public override unsafe void ClearItems()
        {
            const string __id = "clearItems.()V";
            _members.InstanceMethods.InvokeVirtualVoidMethod(__id, this, null);
        }

        static Delegate? cb_getClusters_F;
#pragma warning disable 0169
        static Delegate GetGetClusters_FHandler()
        {
            if (cb_getClusters_F == null)
                cb_getClusters_F = JNINativeWrapper.CreateDelegate((_JniMarshal_PPF_L)n_GetClusters_F);
            return cb_getClusters_F;
        }

        // Java's getClusters returns a Set, so the managed result is converted with JavaSet rather
        // than JavaCollection.
        static IntPtr n_GetClusters_F(IntPtr jnienv, IntPtr native__this, float zoom)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var __ret = __this.GetClusters(zoom);
            return global::Android.Runtime.JavaSet.ToLocalJniHandle(__ret);
        }
#pragma warning restore 0169

        [Register("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler")]
        public override unsafe global::System.Collections.ICollection GetClusters(float zoom)
        {
            const string __id = "getClusters.(F)Ljava/util/Set;";
            JniArgumentValue* __args = stackalloc JniArgumentValue[1];
            __args[0] = new JniArgumentValue(zoom);
            // The result is declared as ICollection but wraps the Java Set, whose local reference
            // is taken over by the wrapper.
            return global::Android.Runtime.JavaSet.FromJniHandle(_members.InstanceMethods.InvokeVirtualObjectMethod(__id, this, __args).Handle, JniHandleOwnership.TransferLocalRef)!;
        }

        static Delegate? cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
        static Delegate GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
                cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z)n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Java-side entry for removeItem; it unwraps the item the same way as the add callback.
        static bool n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.RemoveItem(item);
            return __ret;
        }
#pragma warning restore 0169

        [Register("removeItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public override unsafe bool RemoveItem(global::Java.Lang.Object item)
        {
            const string __id = "removeItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            IntPtr native_item = JNIEnv.ToLocalJniHandle(item);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_item);
                bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __args);
                return __rm;
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_item);
                global::System.GC.KeepAlive(item);
            }
        }

        static Delegate? cb_removeItems_Ljava_util_Collection_;
#pragma warning disable 0169
        static Delegate GetRemoveItems_Ljava_util_Collection_Handler()
        {
            if (cb_removeItems_Ljava_util_Collection_ == null)
                cb_removeItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z)n_RemoveItems_Ljava_util_Collection_);
            return cb_removeItems_Ljava_util_Collection_;
        }

        // Java-side entry for removeItems; the collection is wrapped without taking ownership.
        static bool n_RemoveItems_Ljava_util_Collection_(IntPtr jnienv, IntPtr native__this, IntPtr native_items)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var items = global::Android.Runtime.JavaCollection.FromJniHandle(native_items, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.RemoveItems(items);
            return __ret;
        }
#pragma warning restore 0169

        [Register("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler")]
        public override unsafe bool RemoveItems(global::System.Collections.ICollection items)
        {
            const string __id = "removeItems.(Ljava/util/Collection;)Z";
            IntPtr native_items = global::Android.Runtime.JavaCollection.ToLocalJniHandle(items);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_items);
                bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __args);
                return __rm;
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_items);
                global::System.GC.KeepAlive(items);
            }
        }

        // Cached callback delegate for Java's updateItem.
        static Delegate? cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
        static Delegate GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler()
        {
            if (cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
                cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_Z)n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_);
            return cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
        }

        // Java-side entry for updateItem, so a managed override receives the item as
        // Java.Lang.Object.
        static bool n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_(IntPtr jnienv, IntPtr native__this, IntPtr native_item)
        {
            var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Clustering.Algorithm.GridBasedAlgorithm>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var item = global::Java.Lang.Object.GetObject<Java.Lang.Object>(native_item, JniHandleOwnership.DoNotTransfer)!;
            bool __ret = __this.UpdateItem(item);
            return __ret;
        }
#pragma warning restore 0169

        [Register("updateItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
        public override unsafe bool UpdateItem(global::Java.Lang.Object item)
        {
            const string __id = "updateItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z";
            IntPtr native_item = JNIEnv.ToLocalJniHandle(item);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_item);
                bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __args);
                return __rm;
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_item);
                global::System.GC.KeepAlive(item);
            }
        }

    }
}
