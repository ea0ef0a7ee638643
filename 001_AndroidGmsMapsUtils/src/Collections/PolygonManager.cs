/*
 * Exposes the Java polygon manager and its nested polygon collection to managed code, with each
 * managed member acting as a thin bridge over JNI. Outbound calls pack their arguments into a
 * stack array of JNI values and invoke the Java method through the class's shared peer-member
 * table, keyed by a name-plus-signature string. Inbound calls go the other way: a lazily cached
 * delegate wraps a static n_ method, which the Register attribute names so Java can reach it. That
 * method looks up the managed peer for the Java object, converts the arguments and calls the
 * virtual managed member. Each class keeps its own static peer-member table and its own set of
 * cached delegates.
 */
using System;
using System.Collections.Generic;

using Android.Runtime;
using Android.Gms.Maps.Model;
using Android.Gms.Maps;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Collections
{
    /// <summary>
    /// Binds this managed type to the named Java class. The manager itself receives polygon clicks,
    /// through the map's polygon click listener interface.
    /// </summary>
    [Register ("com/google/maps/android/collections/PolygonManager", DoNotGenerateAcw = true)]
    public class PolygonManager : MapObjectManager, GoogleMap.IOnPolygonClickListener
    {
        /// <summary>
        /// Shared by every instance and every call in this class. It resolves the Java class and
        /// caches method lookups for the id strings used below.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/collections/PolygonManager", typeof (PolygonManager));

        /// <summary>
        /// Raw JNI class handle, taken from the same peer-member table that all calls use.
        /// </summary>
        internal static IntPtr class_ref {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        /// <summary>
        /// Hands the binding runtime this class's own member table, so base-class logic resolves
        /// Java members against the right Java class.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers {
            get { return _members; }
        }

        /// <summary>
        /// Reports this class's Java class and managed type to the Java.Lang.Object machinery,
        /// which compares them with the runtime type of the instance.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass {
            get { return _members.JniPeerType.PeerReference.Handle; }
        }

        [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType {
            get { return _members.ManagedPeerType; }
        }

        /// <summary>
        /// Wraps a Java object that already exists. The transfer value says whether this wrapper
        /// takes over the incoming reference or only borrows it.
        /// </summary>
        protected PolygonManager (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        /// <summary>
        /// Creates a new Java manager bound to the given map. A null map is passed to Java as a
        /// null reference.
        /// </summary>
        [Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;)V", "")]
        public unsafe PolygonManager (GoogleMap map) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            const string __id = "(Lcom/google/android/gms/maps/GoogleMap;)V";

            // A handle that is already set means a Java object is already bound to this peer, so
            // creating a second one would orphan it.
            if (Handle != IntPtr.Zero)
                return;

            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
                // The handle is attached between the start and finish steps. That way the managed
                // peer is already bound to its Java object while FinishCreateInstance runs the
                // Java constructor, and TransferLocalRef makes this wrapper own the new local
                // reference.
                var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
                SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance (__id, this, __args);
            }
            finally
            {
                // Keeps the map wrapper reachable until the JNI call returns, so its handle stays
                // valid while Java reads it.
                global::System.GC.KeepAlive (map);
            }
        }

        /// <summary>
        /// Created on the first request and reused afterwards, so every registration of the Java
        /// getCollection callback gets the same delegate.
        /// </summary>
        static Delegate cb_getCollection_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Named in the Register attribute on GetCollection rather than called directly, which is
        /// why the unused-member warning is switched off around it.
        /// </summary>
        static Delegate GetGetCollection_Ljava_lang_String_Handler ()
        {
            if (cb_getCollection_Ljava_lang_String_ == null)
                cb_getCollection_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetCollection_Ljava_lang_String_);
            return cb_getCollection_Ljava_lang_String_;
        }

        /// <summary>
        /// Runs when Java calls getCollection on an object backed by a managed peer. The incoming
        /// references are only borrowed (DoNotTransfer), so nothing here frees them.
        /// </summary>
        static IntPtr n_GetCollection_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            var __this = global::Java.Lang.Object.GetObject<PolygonManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
            // Java needs a fresh local reference to the result, because the managed wrapper keeps
            // its own reference.
            IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.GetCollection (p0));
            return __ret;
        }
#pragma warning restore 0169

        /// <summary>
        /// Looks up a collection by the string key p0 and returns whatever collection object the
        /// Java side holds for that key.
        /// </summary>
        [Register ("getCollection", "(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;", "GetGetCollection_Ljava_lang_String_Handler")]
        public virtual unsafe MapObjectManager.Collection GetCollection (string p0)
        {
            const string __id = "getCollection.(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;";
            // The Java string is a local reference that this method owns. The finally block frees
            // it whether the call returns or throws, so repeated calls don't fill the JNI local
            // reference table.
            IntPtr native_p0 = JNIEnv.NewString (p0);
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args [0] = new JniArgumentValue (native_p0);
                // InvokeVirtualObjectMethod dispatches virtually when this instance is exactly
                // this class. For a managed subclass it calls the Java implementation directly, so
                // an override that calls base doesn't loop back into itself.
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
                // The wrapper takes over the returned local reference; a null Java result gives
                // null here.
                return global::Java.Lang.Object.GetObject<MapObjectManager.Collection> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                JNIEnv.DeleteLocalRef (native_p0);
            }
        }

        static Delegate cb_newCollection;
#pragma warning disable 0169
        static Delegate GetNewCollectionHandler ()
        {
            if (cb_newCollection == null)
                cb_newCollection = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_NewCollection);
            return cb_newCollection;
        }

        /// <summary>
        /// Callback for Java's newCollection. It forwards to the managed override and returns a new
        /// local reference to what that override produced.
        /// </summary>
        static IntPtr n_NewCollection (IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<PolygonManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.NewCollection ());
        }
#pragma warning restore 0169

        /// <summary>
        /// Asks the Java manager for a new, empty polygon collection and wraps the result in the
        /// nested managed Collection type.
        /// </summary>
        [Register ("newCollection", "()Lcom/google/maps/android/collections/PolygonManager$Collection;", "GetNewCollectionHandler")]
        public virtual unsafe PolygonManager.Collection NewCollection ()
        {
            const string __id = "newCollection.()Lcom/google/maps/android/collections/PolygonManager$Collection;";
            var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
            return global::Java.Lang.Object.GetObject<PolygonManager.Collection> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }

        static Delegate cb_onPolygonClick_Lcom_google_android_gms_maps_model_Polygon_;
#pragma warning disable 0169
        static Delegate GetOnPolygonClick_Lcom_google_android_gms_maps_model_Polygon_Handler ()
        {
            if (cb_onPolygonClick_Lcom_google_android_gms_maps_model_Polygon_ == null)
                cb_onPolygonClick_Lcom_google_android_gms_maps_model_Polygon_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnPolygonClick_Lcom_google_android_gms_maps_model_Polygon_);
            return cb_onPolygonClick_Lcom_google_android_gms_maps_model_Polygon_;
        }

        /// <summary>
        /// Entry point when the map reports a polygon click to a managed subclass. Both the manager
        /// and the polygon are looked up from borrowed references.
        /// </summary>
        static void n_OnPolygonClick_Lcom_google_android_gms_maps_model_Polygon_ (IntPtr jnienv, IntPtr native__this, IntPtr native_polygon)
        {
            var __this = global::Java.Lang.Object.GetObject<PolygonManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var polygon = global::Java.Lang.Object.GetObject<Polygon> (native_polygon, JniHandleOwnership.DoNotTransfer);
            __this.OnPolygonClick (polygon);
        }
#pragma warning restore 0169

        /// <summary>
        /// Forwards a click on the given polygon to the Java manager's handler; a null polygon is
        /// passed on as a Java null.
        /// </summary>
        [Register ("onPolygonClick", "(Lcom/google/android/gms/maps/model/Polygon;)V", "GetOnPolygonClick_Lcom_google_android_gms_maps_model_Polygon_Handler")]
        public virtual unsafe void OnPolygonClick (Polygon polygon)
        {
            const string __id = "onPolygonClick.(Lcom/google/android/gms/maps/model/Polygon;)V";
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args [0] = new JniArgumentValue ((polygon == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polygon).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
            }
            finally
            {
                // Keeps the polygon wrapper alive until Java has finished using its handle.
                global::System.GC.KeepAlive (polygon);
            }
        }

        static Delegate cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_;
#pragma warning disable 0169
        static Delegate GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_Handler ()
        {
            if (cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_ == null)
                cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_);
            return cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_;
        }

        /// <summary>
        /// Java passes the object it wants taken off the map. It is wrapped as a Polygon and handed
        /// to the overridable managed method.
        /// </summary>
        static void n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_ (IntPtr jnienv, IntPtr native__this, IntPtr native__object)
        {
            var __this = global::Java.Lang.Object.GetObject<PolygonManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            var @object = global::Java.Lang.Object.GetObject<Polygon> (native__object, JniHandleOwnership.DoNotTransfer);
            __this.RemoveObjectFromMap (@object);
        }
#pragma warning restore 0169

        /// <summary>
        /// Protected hook through which the manager asks Java to take a polygon off the map.
        /// Subclasses can override it, and Java reaches the override through the callback above.
        /// </summary>
        [Register ("removeObjectFromMap", "(Lcom/google/android/gms/maps/model/Polygon;)V", "GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_Polygon_Handler")]
        protected virtual unsafe void RemoveObjectFromMap (Polygon @object)
        {
            const string __id = "removeObjectFromMap.(Lcom/google/android/gms/maps/model/Polygon;)V";
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args [0] = new JniArgumentValue ((@object == null) ? IntPtr.Zero : ((global::Java.Lang.Object) @object).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
            }
            finally
            {
                global::System.GC.KeepAlive (@object);
            }
        }

        /// <summary>
        /// Group of polygons owned by a PolygonManager. Showing, hiding, removing and click
        /// handling act on the polygons of this collection.
        /// </summary>
        [Register ("com/google/maps/android/collections/PolygonManager$Collection", DoNotGenerateAcw = true)]
        public class Collection : MapObjectManager.Collection
        {
            /// <summary>
            /// Separate from the outer class's table because this member table resolves the nested
            /// Java class.
            /// </summary>
            static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/collections/PolygonManager$Collection", typeof (Collection));

            internal static IntPtr class_ref {
                get { return _members.JniPeerType.PeerReference.Handle; }
            }

            [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
            [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
            public override global::Java.Interop.JniPeerMembers JniPeerMembers {
                get { return _members; }
            }

            [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
            [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
            protected override IntPtr ThresholdClass {
                get { return _members.JniPeerType.PeerReference.Handle; }
            }

            [global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
            [global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
            protected override global::System.Type ThresholdType {
                get { return _members.ManagedPeerType; }
            }

            /// <summary>
            /// Wraps an existing Java collection object, for example one returned by NewCollection
            /// or GetCollection.
            /// </summary>
            protected Collection (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
            {
            }

            /// <summary>
            /// Java inner-class constructors take the enclosing instance as their only argument, so
            /// a new collection needs the manager it will belong to.
            /// </summary>
            [Register (".ctor", "(Lcom/google/maps/android/collections/PolygonManager;)V", "")]
            public unsafe Collection (PolygonManager __self) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer) {
                // The signature is built at runtime from the JNI name of the declaring type. For
                // an instance of exactly this class that type is PolygonManager, so the string
                // matches the Register signature above.
                string __id = "(L" + JNIEnv.GetJniName (GetType ().DeclaringType) + ";)V";
                if (Handle != IntPtr.Zero)
                    return;

                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    // The manager's handle becomes the enclosing-instance argument. A null manager
                    // is sent as a Java null.
                    __args [0] = new JniArgumentValue ((__self == null) ? IntPtr.Zero : __self.Handle);
                    var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
                    SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
                    _members.InstanceMethods.FinishCreateInstance (__id, this, __args);
                }
                finally
                {
                    global::System.GC.KeepAlive (__self);
                }
            }

            /// <summary>
            /// Cached delegate for Java's getPolygons, created on first use like every other
            /// handler in this class.
            /// </summary>
            static Delegate cb_getPolygons;
#pragma warning disable 0169
            static Delegate GetGetPolygonsHandler ()
            {
                if (cb_getPolygons == null)
                    cb_getPolygons = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetPolygons);
                return cb_getPolygons;
            }

            /// <summary>
            /// Converts the managed Polygons result back into a Java collection reference that Java
            /// can take.
            /// </summary>
            static IntPtr n_GetPolygons (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                return JavaCollection<Polygon>.ToLocalJniHandle (__this.Polygons);
            }
#pragma warning restore 0169

            /// <summary>
            /// Polygons currently held by this collection, as Java reports them. Each read makes a
            /// new JNI call.
            /// </summary>
            public virtual unsafe ICollection<Polygon> Polygons {
                [Register ("getPolygons", "()Ljava/util/Collection;", "GetGetPolygonsHandler")]
                get {
                    const string __id = "getPolygons.()Ljava/util/Collection;";
                    var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
                    // Wraps the returned Java collection as an ICollection of Polygon, and the
                    // wrapper takes over the local reference.
                    return JavaCollection<Polygon>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
                }
            }

            static Delegate cb_addAll_Ljava_util_Collection_;
#pragma warning disable 0169
            static Delegate GetAddAll_Ljava_util_Collection_Handler ()
            {
                if (cb_addAll_Ljava_util_Collection_ == null)
                    cb_addAll_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_AddAll_Ljava_util_Collection_);
                return cb_addAll_Ljava_util_Collection_;
            }

            /// <summary>
            /// The borrowed Java collection of options is wrapped so the managed AddAll override
            /// can enumerate it as PolygonOptions.
            /// </summary>
            static void n_AddAll_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                var opts = JavaCollection<PolygonOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
                __this.AddAll (opts);
            }
#pragma warning restore 0169

            /// <summary>
            /// Adds one polygon for each options entry in opts, by handing the whole collection to
            /// Java in a single call.
            /// </summary>
            [Register ("addAll", "(Ljava/util/Collection;)V", "GetAddAll_Ljava_util_Collection_Handler")]
            public virtual unsafe void AddAll (ICollection<PolygonOptions> opts)
            {
                const string __id = "addAll.(Ljava/util/Collection;)V";
                // Gives a local JNI reference for opts that Java can read as a
                // java.util.Collection. It is freed in the finally block.
                IntPtr native_opts = JavaCollection<PolygonOptions>.ToLocalJniHandle (opts);
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args [0] = new JniArgumentValue (native_opts);
                    _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
                }
                finally
                {
                    JNIEnv.DeleteLocalRef (native_opts);
                    // opts stays reachable until the call ends, because the reference passed to
                    // Java was made from it.
                    global::System.GC.KeepAlive (opts);
                }
            }

            static Delegate cb_addAll_Ljava_util_Collection_Z;
#pragma warning disable 0169
            static Delegate GetAddAll_Ljava_util_Collection_ZHandler ()
            {
                if (cb_addAll_Ljava_util_Collection_Z == null)
                    cb_addAll_Ljava_util_Collection_Z = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPLZ_V) n_AddAll_Ljava_util_Collection_Z);
                return cb_addAll_Ljava_util_Collection_Z;
            }

            /// <summary>
            /// JNI passes the boolean as its own parameter, next to the collection reference.
            /// </summary>
            static void n_AddAll_Ljava_util_Collection_Z (IntPtr jnienv, IntPtr native__this, IntPtr native_opts, bool defaultVisible)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                var opts = JavaCollection<PolygonOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
                __this.AddAll (opts, defaultVisible);
            }
#pragma warning restore 0169

            /// <summary>
            /// Same as the single-argument AddAll, but also passes defaultVisible to Java as the
            /// second argument.
            /// </summary>
            [Register ("addAll", "(Ljava/util/Collection;Z)V", "GetAddAll_Ljava_util_Collection_ZHandler")]
            public virtual unsafe void AddAll (ICollection<PolygonOptions> opts, bool defaultVisible)
            {
                const string __id = "addAll.(Ljava/util/Collection;Z)V";
                IntPtr native_opts = JavaCollection<PolygonOptions>.ToLocalJniHandle (opts);
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[2];
                    __args [0] = new JniArgumentValue (native_opts);
                    // The second slot carries defaultVisible, matching the trailing Z in the
                    // signature.
                    __args [1] = new JniArgumentValue (defaultVisible);
                    _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
                }
                finally
                {
                    JNIEnv.DeleteLocalRef (native_opts);
                    global::System.GC.KeepAlive (opts);
                }
            }

            static Delegate cb_addPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_;
#pragma warning disable 0169
            static Delegate GetAddPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_Handler ()
            {
                if (cb_addPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_ == null)
                    cb_addPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_AddPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_);
                return cb_addPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_;
            }

            /// <summary>
            /// Callback for addPolygon. It wraps the options, calls the managed override and
            /// returns a new local reference to the polygon it produces.
            /// </summary>
            static IntPtr n_AddPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                var opts = global::Java.Lang.Object.GetObject<PolygonOptions> (native_opts, JniHandleOwnership.DoNotTransfer);
                IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.AddPolygon (opts));
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Adds one polygon built from opts and returns the Java polygon object wrapped as a
            /// Polygon.
            /// </summary>
            [Register ("addPolygon", "(Lcom/google/android/gms/maps/model/PolygonOptions;)Lcom/google/android/gms/maps/model/Polygon;", "GetAddPolygon_Lcom_google_android_gms_maps_model_PolygonOptions_Handler")]
            public virtual unsafe Polygon AddPolygon (PolygonOptions opts)
            {
                const string __id = "addPolygon.(Lcom/google/android/gms/maps/model/PolygonOptions;)Lcom/google/android/gms/maps/model/Polygon;";
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args [0] = new JniArgumentValue ((opts == null) ? IntPtr.Zero : ((global::Java.Lang.Object) opts).Handle);
                    var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
                    return global::Java.Lang.Object.GetObject<Polygon> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
                }
                finally
                {
                    global::System.GC.KeepAlive (opts);
                }
            }

            static Delegate cb_hideAll;
#pragma warning disable 0169
            static Delegate GetHideAllHandler ()
            {
                if (cb_hideAll == null)
                    cb_hideAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_HideAll);
                return cb_hideAll;
            }

            static void n_HideAll (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                __this.HideAll ();
            }
#pragma warning restore 0169

            /// <summary>
            /// Asks Java to hide the polygons of this collection. No arguments are sent, so the
            /// argument pointer is null.
            /// </summary>
            [Register ("hideAll", "()V", "GetHideAllHandler")]
            public virtual unsafe void HideAll ()
            {
                const string __id = "hideAll.()V";
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
            }

            static Delegate cb_remove_Lcom_google_android_gms_maps_model_Polygon_;
#pragma warning disable 0169
            static Delegate GetRemove_Lcom_google_android_gms_maps_model_Polygon_Handler ()
            {
                if (cb_remove_Lcom_google_android_gms_maps_model_Polygon_ == null)
                    cb_remove_Lcom_google_android_gms_maps_model_Polygon_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_Remove_Lcom_google_android_gms_maps_model_Polygon_);
                return cb_remove_Lcom_google_android_gms_maps_model_Polygon_;
            }

            /// <summary>
            /// Returns the managed override's boolean result directly to Java, with no handle
            /// conversion.
            /// </summary>
            static bool n_Remove_Lcom_google_android_gms_maps_model_Polygon_ (IntPtr jnienv, IntPtr native__this, IntPtr native_polygon)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                var polygon = global::Java.Lang.Object.GetObject<Polygon> (native_polygon, JniHandleOwnership.DoNotTransfer);
                bool __ret = __this.Remove (polygon);
                return __ret;
            }
#pragma warning restore 0169

            /// <summary>
            /// Removes a polygon from this collection and returns Java's boolean result unchanged.
            /// </summary>
            [Register ("remove", "(Lcom/google/android/gms/maps/model/Polygon;)Z", "GetRemove_Lcom_google_android_gms_maps_model_Polygon_Handler")]
            public virtual unsafe bool Remove (Polygon polygon)
            {
                const string __id = "remove.(Lcom/google/android/gms/maps/model/Polygon;)Z";
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args [0] = new JniArgumentValue ((polygon == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polygon).Handle);
                    var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
                    return __rm;
                }
                finally
                {
                    global::System.GC.KeepAlive (polygon);
                }
            }

            static Delegate cb_setOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_;
#pragma warning disable 0169
            static Delegate GetSetOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_Handler ()
            {
                if (cb_setOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_ == null)
                    cb_setOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_);
                return cb_setOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_;
            }

            /// <summary>
            /// The listener arrives as a borrowed Java reference and is looked up as the managed
            /// listener interface.
            /// </summary>
            static void n_SetOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_polygonClickListener)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                var polygonClickListener = global::Java.Lang.Object.GetObject<GoogleMap.IOnPolygonClickListener> (native_polygonClickListener, JniHandleOwnership.DoNotTransfer);
                __this.SetOnPolygonClickListener (polygonClickListener);
            }
#pragma warning restore 0169

            /// <summary>
            /// Sets the listener for clicks on polygons in this collection. The listener is cast to
            /// Java.Lang.Object to reach its handle, and null is passed on as a Java null.
            /// </summary>
            [Register ("setOnPolygonClickListener", "(Lcom/google/android/gms/maps/GoogleMap$OnPolygonClickListener;)V", "GetSetOnPolygonClickListener_Lcom_google_android_gms_maps_GoogleMap_OnPolygonClickListener_Handler")]
            public virtual unsafe void SetOnPolygonClickListener (GoogleMap.IOnPolygonClickListener polygonClickListener)
            {
                const string __id = "setOnPolygonClickListener.(Lcom/google/android/gms/maps/GoogleMap$OnPolygonClickListener;)V";
                try
                {
                    JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                    __args [0] = new JniArgumentValue ((polygonClickListener == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polygonClickListener).Handle);
                    _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
                }
                finally
                {
                    // Keeps the listener wrapper alive until Java has the reference.
                    global::System.GC.KeepAlive (polygonClickListener);
                }
            }

            static Delegate cb_showAll;
#pragma warning disable 0169
            static Delegate GetShowAllHandler ()
            {
                if (cb_showAll == null)
                    cb_showAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_ShowAll);
                return cb_showAll;
            }

            static void n_ShowAll (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
                __this.ShowAll ();
            }
#pragma warning restore 0169

            /// <summary>
            /// Counterpart of HideAll: asks Java to show the polygons of this collection.
            /// </summary>
            [Register ("showAll", "()V", "GetShowAllHandler")]
            public virtual unsafe void ShowAll ()
            {
                const string __id = "showAll.()V";
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
            }
        }
    }
}
