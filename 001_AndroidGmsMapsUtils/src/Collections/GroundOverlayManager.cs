/*
 * Exposes a Java ground-overlay manager and its nested Collection type to C# by forwarding every
 * managed call across JNI. Each managed method packs its arguments into a stack-allocated
 * JniArgumentValue array, calls the Java method through the class's shared _members table using a
 * "name.(signature)" string, and wraps any returned handle in a managed peer. Paired with each
 * method is a lazily cached delegate and a static n_ function that work in the other direction:
 * Java calls the n_ function, which finds the managed peer for the Java object and calls the
 * virtual managed method, so managed overrides are reached from Java. The Register attributes link
 * each managed member to its Java name, its JNI signature and the name of its handler getter.
 */
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using static Android.Gms.Maps.GoogleMap;

namespace Android.Gms.Maps.Utils.Collections
{
    /// <summary>
    /// Ties this type to the Java class named in the attribute; because it implements
    /// IOnGroundOverlayClickListener, an instance can be passed wherever a ground-overlay click
    /// listener is expected.
    /// </summary>
    [Register("com/google/maps/android/collections/GroundOverlayManager", DoNotGenerateAcw = true)]
    public class GroundOverlayManager : MapObjectManager, GoogleMap.IOnGroundOverlayClickListener
    {
        /// <summary>
        /// Looks up a collection by its string key by calling Java getCollection, and returns the
        /// result typed as the base MapObjectManager.Collection rather than the ground-overlay
        /// subtype.
        /// </summary>
        [Register("getCollection", "(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;", "GetGetCollection_Ljava_lang_String_Handler")]
        public virtual unsafe global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection GetCollection(string p0)
        {
            // NewString creates a JNI local reference that nothing else frees, so the finally
            // block below deletes it even when the Java call throws.
            IntPtr native_p0 = JNIEnv.NewString(p0);
            try
            {
                // One slot holds the single argument; stackalloc keeps it off the heap and it is
                // valid only for the duration of this call.
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                __args[0] = new JniArgumentValue(native_p0);
                // The lookup string is the Java method name joined to its exact JNI signature; if
                // it does not match the Java method character for character, the lookup fails at
                // run time.
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod("getCollection.(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;", this, __args);
                // TransferLocalRef hands the returned local reference to the wrapper, so no
                // separate DeleteLocalRef is needed for the result.
                return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection>(__rm.Handle, JniHandleOwnership.TransferLocalRef);
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native_p0);
            }
        }

        /// <summary>
        /// Cached delegate for the Java-to-managed callback; it is built on the first request and
        /// the same instance is returned afterwards.
        /// </summary>
        static Delegate? cb_getCollection_Ljava_lang_String_;
        /// <summary>
        /// This getter is the handler name given in the Register attribute above; the runtime calls
        /// it when it binds the Java native method to managed code.
        /// </summary>
        static Delegate GetGetCollection_Ljava_lang_String_Handler() {
            if (cb_getCollection_Ljava_lang_String_ == null)
                cb_getCollection_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_L)n_GetCollection_Ljava_lang_String_);
            return cb_getCollection_Ljava_lang_String_;
        }
        /// <summary>
        /// Runs when Java invokes getCollection on an object whose peer is managed; the incoming
        /// references belong to the Java caller, so they are wrapped with DoNotTransfer and not
        /// freed here.
        /// </summary>
        static IntPtr n_GetCollection_Ljava_lang_String_(IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            // Converts the Java string to a managed string without taking ownership of the
            // caller's reference.
            var p0 = JNIEnv.GetString(native_p0, JniHandleOwnership.DoNotTransfer);
            // ToLocalJniHandle gives Java a fresh local reference to the managed result, which
            // becomes the Java method's return value.
            IntPtr __ret = JNIEnv.ToLocalJniHandle(__this.GetCollection(p0));
            return __ret;
        }

        /// <summary>
        /// Forwards a ground-overlay click to the Java implementation of onGroundOverlayClick.
        /// </summary>
        [Register("onGroundOverlayClick", "(Lcom/google/android/gms/maps/model/GroundOverlay;)V", "GetOnGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_Handler")]
        public virtual unsafe void OnGroundOverlayClick(global::Android.Gms.Maps.Model.GroundOverlay? groundOverlay)
        {
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                // A null overlay is sent to Java as a zero handle; otherwise the overlay's
                // existing JNI handle is passed.
                __args[0] = new JniArgumentValue(groundOverlay == null ? IntPtr.Zero : ((global::Java.Lang.Object)groundOverlay).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod("onGroundOverlayClick.(Lcom/google/android/gms/maps/model/GroundOverlay;)V", this, __args);
                return;
            }
            finally
            {
                // KeepAlive keeps the managed overlay wrapper reachable until the Java call
                // returns, so its handle cannot be released by finalization while Java is still
                // using it.
                GC.KeepAlive(groundOverlay);
            }
        }

        /// <summary>
        /// Cached callback delegate for onGroundOverlayClick, created on first request.
        /// </summary>
        static Delegate? cb_onGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_;
        static Delegate GetOnGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_Handler() {
            if (cb_onGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_ == null)
                cb_onGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_V)n_OnGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_);
            return cb_onGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_;
        }
        /// <summary>
        /// Java-side entry for onGroundOverlayClick: wraps the Java object and the overlay as
        /// managed peers, then dispatches to the virtual managed method so any managed override
        /// runs.
        /// </summary>
        static void n_OnGroundOverlayClick_Lcom_google_android_gms_maps_model_GroundOverlay_(IntPtr jnienv, IntPtr native__this, IntPtr native_groundOverlay)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var groundOverlay = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.GroundOverlay>(native_groundOverlay, JniHandleOwnership.DoNotTransfer)!;
            __this.OnGroundOverlayClick(groundOverlay);
        }

        /// <summary>
        /// Calls the Java removeObjectFromMap for one overlay; it is protected, so only subclasses
        /// call it.
        /// </summary>
        [Register("removeObjectFromMap", "(Lcom/google/android/gms/maps/model/GroundOverlay;)V", "GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_Handler")]
        protected virtual unsafe void RemoveObjectFromMap(global::Android.Gms.Maps.Model.GroundOverlay? @object)
        {
            try
            {
                JniArgumentValue* __args = stackalloc JniArgumentValue[1];
                // Null is passed to Java as a zero handle, matching the other single-object
                // methods in this file.
                __args[0] = new JniArgumentValue(@object == null ? IntPtr.Zero : ((global::Java.Lang.Object)@object).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod("removeObjectFromMap.(Lcom/google/android/gms/maps/model/GroundOverlay;)V", this, __args);
                return;
            }
            finally
            {
                // Holds the overlay wrapper alive until the Java call has finished with its
                // handle.
                GC.KeepAlive(@object);
            }
        }

        /// <summary>
        /// Cached callback delegate for removeObjectFromMap, built on first use.
        /// </summary>
        static Delegate? cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_;
        static Delegate GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_Handler() {
            if (cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_ == null)
                cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_ = JNINativeWrapper.CreateDelegate((_JniMarshal_PPL_V)n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_);
            return cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_;
        }
        /// <summary>
        /// Java-side entry for removeObjectFromMap; it wraps both references without taking
        /// ownership and calls the managed virtual method.
        /// </summary>
        static void n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_GroundOverlay_(IntPtr jnienv, IntPtr native__this, IntPtr native__object)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            var @object = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.GroundOverlay>(native__object, JniHandleOwnership.DoNotTransfer)!;
            __this.RemoveObjectFromMap(@object);
        }

        /// <summary>
        /// Member table for this Java class, keyed by its JNI class name and managed type; every
        /// instance call of the outer class resolves its Java method through it.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/collections/GroundOverlayManager", typeof(global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager));
        /// <summary>
        /// Handle of the Java class object, read from the member table on each access.
        /// </summary>
        internal static IntPtr class_ref {
            get => _members.JniPeerType.PeerReference.Handle;
        }

        /// <summary>
        /// Returns this class's member table so that base-class code resolves methods against this
        /// class and not against its base.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers {
            get => _members;
        }

        /// <summary>
        /// Reports this class's Java class and managed type to the base peer machinery; both come
        /// from the same member table as JniPeerMembers.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass {
            get => _members.JniPeerType.PeerReference.Handle;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        [EditorBrowsable(EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType {
            get => _members.ManagedPeerType;
        }

        /// <summary>
        /// Wraps a Java object that already exists; transfer states whether the new wrapper takes
        /// ownership of the given reference.
        /// </summary>
        protected GroundOverlayManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer) {}

        /// <summary>
        /// The base call starts with no handle; if one is already set when the body runs, this
        /// wrapper is being bound to an existing Java object and the early return stops a second
        /// Java object from being created.
        /// </summary>
        [Register(".ctor", "(Lcom/google/android/gms/maps/GoogleMap;)V", "")]
        public unsafe GroundOverlayManager(global::Android.Gms.Maps.GoogleMap? map) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            if (Handle != IntPtr.Zero)
                return;

            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (map == null ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
                // Passing GetType() lets a managed subclass be created as its own Java type
                // instead of the plain base class.
                var __r = _members.InstanceMethods.StartCreateInstance ("(Lcom/google/android/gms/maps/GoogleMap;)V", GetType (), __args);
                // The handle is set between the two creation steps so the wrapper is already bound
                // to the new Java object when FinishCreateInstance completes construction.
                SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance ("(Lcom/google/android/gms/maps/GoogleMap;)V", this, __args);
            } finally {
                // Keeps the map wrapper alive until the Java constructor has finished reading its
                // handle.
                GC.KeepAlive(map);
            }
        }

        /// <summary>
        /// Calls Java newCollection, which takes no arguments, and returns the result as the
        /// ground-overlay Collection subtype rather than the base collection type.
        /// </summary>
        [Register("newCollection", "()Lcom/google/maps/android/collections/GroundOverlayManager$Collection;", "GetNewCollectionHandler")]
        public virtual unsafe global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection NewCollection()
        {
            const string __id = "newCollection.()Lcom/google/maps/android/collections/GroundOverlayManager$Collection;";
            // A null argument pointer is passed because the Java method takes no parameters.
            var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
            return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }

        /// <summary>
        /// Cached callback delegate for newCollection, built on first request.
        /// </summary>
        static Delegate? cb_newCollection;
        static Delegate GetNewCollectionHandler() {
            if (cb_newCollection == null)
                cb_newCollection = JNINativeWrapper.CreateDelegate((_JniMarshal_PP_L)n_NewCollection);
            return cb_newCollection;
        }
        /// <summary>
        /// Java-side entry for newCollection; the managed result is returned to Java as a new local
        /// reference.
        /// </summary>
        static IntPtr n_NewCollection(IntPtr jnienv, IntPtr native__this)
        {
            var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            return JNIEnv.ToLocalJniHandle(__this.NewCollection());
        }

        /// <summary>
        /// A collection of overlays.
        /// </summary>
        /// <remarks>
        /// <para>A collection of overlays. You can add and remove overlays from this collection, and show/hide all the overlays in the collection.</para>
        /// </remarks>
        [global::Android.Runtime.Register ("com/google/maps/android/collections/GroundOverlayManager$Collection", DoNotGenerateAcw=true)]
        public class Collection : global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection
        {
            /// <summary>
            /// Separate member table for the nested Java class, whose JNI name joins the outer name
            /// and the inner name with a dollar sign; it hides the outer table so Collection's
            /// calls resolve against the nested class.
            /// </summary>
            static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/collections/GroundOverlayManager$Collection", typeof (global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection));

            /// <summary>
            /// The new modifier hides the inherited class_ref, so this property reports the nested
            /// Java class.
            /// </summary>
            internal static new IntPtr class_ref {
                get {
                    return _members.JniPeerType.PeerReference.Handle;
                }
            }

            /// <summary>
            /// Returns the nested class's member table so inherited code resolves methods against
            /// Collection.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            public override global::Java.Interop.JniPeerMembers JniPeerMembers {
                get { return _members; }
            }

            /// <summary>
            /// Reports the nested Java class and its managed type to the base peer machinery.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override IntPtr ThresholdClass {
                get { return _members.JniPeerType.PeerReference.Handle; }
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [EditorBrowsable(EditorBrowsableState.Never)]
            protected override global::System.Type ThresholdType {
                get { return _members.ManagedPeerType; }
            }

            /// <summary>
            /// Wraps an existing Java Collection object; transfer says whether the wrapper owns the
            /// reference.
            /// </summary>
            protected Collection (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

            /// <summary>
            /// The Java constructor takes the enclosing manager as its only argument, so a managed
            /// Collection is always created against a specific GroundOverlayManager.
            /// </summary>
            [global::Android.Runtime.Register(".ctor", "(Lcom/google/maps/android/collections/GroundOverlayManager;)V", "")]
            public unsafe Collection (global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager __self) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
            {
                // The signature is built at run time from the JNI name of the declaring type; for
                // Collection that type is GroundOverlayManager, giving
                // "(Lcom/google/maps/android/collections/GroundOverlayManager;)V".
                string __id = "(L" + global::Android.Runtime.JNIEnv.GetJniName (((object) this).GetType ().DeclaringType) + ";)V";

                // A handle that is already set means this wrapper is bound to an existing Java
                // object, so no new one is created.
                if (Handle != IntPtr.Zero)
                    return;

                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    // A null manager is passed as a zero handle.
                    __args [0] = new JniArgumentValue (__self == null ? IntPtr.Zero : __self.Handle);
                    var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
                    // Binds the new Java object to this wrapper before FinishCreateInstance
                    // completes construction.
                    SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
                    _members.InstanceMethods.FinishCreateInstance (__id, this, __args);
                } finally {
                    // Keeps the manager wrapper alive until the Java constructor has used its
                    // handle.
                    GC.KeepAlive(__self);
                }
            }

            /// <summary>
            /// Add a collection of ground overlays to the map, and adds them to this collection.
            /// </summary>
            /// <remarks>
            /// <para>Add a collection of ground overlays to the map, and adds them to this collection.</para>
            /// </remarks>
            [Register("addAll", "(Ljava/util/Collection;)V", "GetAddAll_Ljava_util_Collection_Handler")]
            public virtual unsafe void AddAll(ICollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>? opts)
            {
                // Copies the managed collection of options into a Java collection and returns a
                // local reference that this method owns and deletes in the finally block.
                IntPtr native_opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>.ToLocalJniHandle (opts);
                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    __args [0] = new JniArgumentValue (native_opts);
                    // Only the one-argument Java addAll overload is called here; the two-argument
                    // overload below adds a visibility flag.
                    _members.InstanceMethods.InvokeVirtualVoidMethod ("addAll.(Ljava/util/Collection;)V", this, __args);
                } finally {
                    JNIEnv.DeleteLocalRef (native_opts);
                    // Keeps the managed options collection reachable until the Java call has
                    // finished.
                    GC.KeepAlive (opts);
                }
            }

            /// <summary>
            /// Cached callback delegate for the one-argument addAll.
            /// </summary>
            static Delegate? cb_addAll_Ljava_util_Collection_;
            static Delegate GetAddAll_Ljava_util_Collection_Handler ()
            {
                if (cb_addAll_Ljava_util_Collection_ == null)
                    cb_addAll_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_AddAll_Ljava_util_Collection_);
                return cb_addAll_Ljava_util_Collection_;
            }

            /// <summary>
            /// Java-side entry for addAll: the Java collection is wrapped as a managed ICollection
            /// without taking ownership, then passed to the virtual managed method.
            /// </summary>
            static void n_AddAll_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                var opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
                __this.AddAll (opts);
            }

            /// <summary>
            /// Add a collection of ground overlays to the map, and add those ground overlays to this collection.
            /// </summary>
            /// <remarks>
            /// <para>Add a collection of ground overlays to the map, and add those ground overlays to this collection.</para>
            /// </remarks>
            [Register("addAll", "(Ljava/util/Collection;Z)V", "GetAddAll_Ljava_util_Collection_ZHandler")]
            public virtual unsafe void AddAll(ICollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>? opts, bool defaultVisible)
            {
                // Same conversion and cleanup as the one-argument overload, plus a boolean that is
                // passed as the Java Z parameter.
                IntPtr native_opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>.ToLocalJniHandle (opts);
                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [2];
                    __args [0] = new JniArgumentValue (native_opts);
                    // The second slot carries defaultVisible; its position must match the order in
                    // the signature "(Ljava/util/Collection;Z)V".
                    __args [1] = new JniArgumentValue (defaultVisible);
                    _members.InstanceMethods.InvokeVirtualVoidMethod ("addAll.(Ljava/util/Collection;Z)V", this, __args);
                } finally {
                    JNIEnv.DeleteLocalRef (native_opts);
                    GC.KeepAlive (opts);
                }
            }

            /// <summary>
            /// Cached callback delegate for the two-argument addAll.
            /// </summary>
            static Delegate? cb_addAll_Ljava_util_Collection_Z;
            static Delegate GetAddAll_Ljava_util_Collection_ZHandler ()
            {
                if (cb_addAll_Ljava_util_Collection_Z == null)
                    cb_addAll_Ljava_util_Collection_Z = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPLZ_V) n_AddAll_Ljava_util_Collection_Z);
                return cb_addAll_Ljava_util_Collection_Z;
            }

            /// <summary>
            /// Java-side entry for the two-argument addAll; the JNI boolean arrives as a C# bool
            /// and is passed on unchanged.
            /// </summary>
            static void n_AddAll_Ljava_util_Collection_Z (IntPtr jnienv, IntPtr native__this, IntPtr native_opts, bool defaultVisible)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                var opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlayOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
                __this.AddAll (opts, defaultVisible);
            }

            /// <summary>
            /// Every read calls Java getGroundOverlays again and returns a new managed wrapper over
            /// the Java collection it returns.
            /// </summary>
            public virtual unsafe ICollection<global::Android.Gms.Maps.Model.GroundOverlay> GroundOverlays {
                [Register ("getGroundOverlays", "()Ljava/util/Collection;", "GetGetGroundOverlaysHandler")]
                get {
                    const string __id = "getGroundOverlays.()Ljava/util/Collection;";
                    var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
                    // TransferLocalRef gives the returned collection reference to the wrapper, so
                    // it is released along with that wrapper.
                    return global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlay>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
                }
            }

            /// <summary>
            /// Cached callback delegate for the getGroundOverlays getter.
            /// </summary>
            static Delegate? cb_getGroundOverlays;
            static Delegate GetGetGroundOverlaysHandler ()
            {
                if (cb_getGroundOverlays == null)
                    cb_getGroundOverlays = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetGroundOverlays);
                return cb_getGroundOverlays;
            }

            /// <summary>
            /// Java-side entry for the getter: reads the managed property and converts the managed
            /// collection back into a Java collection handle.
            /// </summary>
            static IntPtr n_GetGroundOverlays (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                return global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.GroundOverlay>.ToLocalJniHandle (__this.GroundOverlays);
            }

            /// <summary>
            /// Add a new ground overlay to the map, and adds it to this collection.
            /// </summary>
            /// <remarks>
            /// <para>Add a new ground overlay to the map, and adds it to this collection.</para>
            /// </remarks>
            [Register("addGroundOverlay", "(Lcom/google/android/gms/maps/model/GroundOverlayOptions;)Lcom/google/android/gms/maps/model/GroundOverlay;", "GetAddGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_Handler")]
            public virtual unsafe global::Android.Gms.Maps.Model.GroundOverlay AddGroundOverlay (global::Android.Gms.Maps.Model.GroundOverlayOptions? opts)
            {
                // Calls Java addGroundOverlay with the given options and wraps the overlay it
                // returns.
                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    // Null options are passed to Java as a zero handle.
                    __args [0] = new JniArgumentValue (opts == null ? IntPtr.Zero : ((global::Java.Lang.Object) opts).Handle);
                    var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod ("addGroundOverlay.(Lcom/google/android/gms/maps/model/GroundOverlayOptions;)Lcom/google/android/gms/maps/model/GroundOverlay;", this, __args);
                    return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.GroundOverlay>(__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
                } finally {
                    // Keeps the options wrapper alive while Java reads it.
                    GC.KeepAlive(opts);
                }
            }

            /// <summary>
            /// Cached callback delegate for addGroundOverlay.
            /// </summary>
            static Delegate? cb_addGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_;
            static Delegate GetAddGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_Handler ()
            {
                if (cb_addGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_ == null)
                    cb_addGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_AddGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_);
                return cb_addGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_;
            }

            /// <summary>
            /// Java-side entry for addGroundOverlay; the managed result is returned as a new local
            /// reference.
            /// </summary>
            static IntPtr n_AddGroundOverlay_Lcom_google_android_gms_maps_model_GroundOverlayOptions_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                var opts = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.GroundOverlayOptions>(native_opts, JniHandleOwnership.DoNotTransfer)!;
                IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.AddGroundOverlay (opts));
                return __ret;
            }

            /// <summary>
            /// Hide every ground overlay.
            /// </summary>
            [Register("hideAll", "()V", "GetHideAllHandler")]
            public virtual unsafe void HideAll()
            {
                // The identifier has no argument types, so no argument array is passed.
                const string __id = "hideAll.()V";
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
            }

            /// <summary>
            /// Cached callback delegate for hideAll.
            /// </summary>
            static Delegate? cb_hideAll;
            static Delegate GetHideAllHandler ()
            {
                if (cb_hideAll == null)
                    cb_hideAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_HideAll);
                return cb_hideAll;
            }

            /// <summary>
            /// Java-side entry for hideAll; it finds the managed peer and calls the virtual method.
            /// </summary>
            static void n_HideAll (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                __this.HideAll ();
            }

            /// <summary>
            /// Remove the ground overlay from the map and collection.
            /// </summary>
            /// <remarks>
            /// <para>Remove the ground overlay from the map and collection.</para>
            /// </remarks>
            [Register("remove", "(Lcom/google/android/gms/maps/model/GroundOverlay;)Z", "GetRemove_Lcom_google_android_gms_maps_model_GroundOverlay_Handler")]
            public virtual unsafe bool Remove(global::Android.Gms.Maps.Model.GroundOverlay? groundOverlay)
            {
                // Returns the Java method's boolean result directly; a null overlay is passed as a
                // zero handle.
                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    __args [0] = new JniArgumentValue (groundOverlay == null ? IntPtr.Zero : ((global::Java.Lang.Object) groundOverlay).Handle);
                    var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod ("remove.(Lcom/google/android/gms/maps/model/GroundOverlay;)Z", this, __args);
                    return __rm;
                } finally {
                    // Keeps the overlay wrapper alive until the Java call returns.
                    GC.KeepAlive(groundOverlay);
                }
            }

            /// <summary>
            /// Cached callback delegate for remove.
            /// </summary>
            static Delegate? cb_remove_Lcom_google_android_gms_maps_model_GroundOverlay_;
            static Delegate GetRemove_Lcom_google_android_gms_maps_model_GroundOverlay_Handler ()
            {
                if (cb_remove_Lcom_google_android_gms_maps_model_GroundOverlay_ == null)
                    cb_remove_Lcom_google_android_gms_maps_model_GroundOverlay_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_Remove_Lcom_google_android_gms_maps_model_GroundOverlay_);
                return cb_remove_Lcom_google_android_gms_maps_model_GroundOverlay_;
            }

            /// <summary>
            /// Java-side entry for remove; the managed method's bool is returned to Java as the JNI
            /// boolean result.
            /// </summary>
            static bool n_Remove_Lcom_google_android_gms_maps_model_GroundOverlay_ (IntPtr jnienv, IntPtr native__this, IntPtr native_groundOverlay)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                var groundOverlay = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.GroundOverlay>(native_groundOverlay, JniHandleOwnership.DoNotTransfer)!;
                bool __ret = __this.Remove (groundOverlay);
                return __ret;
            }

            /// <summary>
            /// Set a listener to be called when a ground overlay in this collection is clicked.
            /// </summary>
            [Register("setOnGroundOverlayClickListener", "(Lcom/google/android/gms/maps/GoogleMap$OnGroundOverlayClickListener;)V", "GetSetOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_Handler")]
            public virtual unsafe void SetOnGroundOverlayClickListener(global::Android.Gms.Maps.GoogleMap.IOnGroundOverlayClickListener? groundOverlayClickListener)
            {
                // The listener is cast to Java.Lang.Object to get its handle, so an implementation
                // that does not derive from Java.Lang.Object throws InvalidCastException here;
                // null is passed as a zero handle.
                try {
                    JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                    __args [0] = new JniArgumentValue (groundOverlayClickListener == null ? IntPtr.Zero : ((global::Java.Lang.Object) groundOverlayClickListener).Handle);
                    _members.InstanceMethods.InvokeVirtualVoidMethod ("setOnGroundOverlayClickListener.(Lcom/google/android/gms/maps/GoogleMap$OnGroundOverlayClickListener;)V", this, __args);
                } finally {
                    // Keeps the listener wrapper alive until Java has received its handle.
                    GC.KeepAlive(groundOverlayClickListener);
                }
            }

            /// <summary>
            /// Cached callback delegate for setOnGroundOverlayClickListener.
            /// </summary>
            static Delegate? cb_setOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_;
            static Delegate GetSetOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_Handler ()
            {
                if (cb_setOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_ == null)
                    cb_setOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_);
                return cb_setOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_;
            }

            /// <summary>
            /// Java-side entry for the listener setter; the Java listener is wrapped as the managed
            /// listener interface before dispatch.
            /// </summary>
            static void n_SetOnGroundOverlayClickListener_Lcom_google_android_gms_maps_GoogleMap_OnGroundOverlayClickListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_groundOverlayClickListener)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                var groundOverlayClickListener = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.GoogleMap.IOnGroundOverlayClickListener>(native_groundOverlayClickListener, JniHandleOwnership.DoNotTransfer)!;
                __this.SetOnGroundOverlayClickListener (groundOverlayClickListener);
            }

            /// <summary>
            /// Show every ground overlay.
            /// </summary>
            [Register("showAll", "()V", "GetShowAllHandler")]
            public virtual unsafe void ShowAll()
            {
                // Like HideAll, this method takes no arguments and passes no argument array.
                const string __id = "showAll.()V";
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
            }

            /// <summary>
            /// Cached callback delegate for showAll.
            /// </summary>
            static Delegate? cb_showAll;
            static Delegate GetShowAllHandler ()
            {
                if (cb_showAll == null)
                    cb_showAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_ShowAll);
                return cb_showAll;
            }

            /// <summary>
            /// Java-side entry for showAll; it finds the managed peer and calls the virtual method.
            /// </summary>
            static void n_ShowAll (IntPtr jnienv, IntPtr native__this)
            {
                var __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                __this.ShowAll ();
            }
        }
    }
}
