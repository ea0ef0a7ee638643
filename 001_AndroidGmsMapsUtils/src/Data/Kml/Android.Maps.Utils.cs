/*
 * Exposes two Java KML classes, a container and a ground overlay, as managed peer types so C# code
 * can read their identifiers, nested items, properties and styles. Calls run in two directions.
 * Each C# property or method names its Java method in an __id key and invokes it through the
 * class's static _members table, then turns the returned Java reference into a managed string,
 * bool or peer wrapper. Each Java method also has a static GetXxxHandler and n_Xxx pair, which the
 * runtime can register so Java calls on a managed subclass reach the C# override. Both directions
 * rely on the per-class _members field, which is bound to the Java class name.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Data.Kml
{
    // Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']"
    [global::Android.Runtime.Register("com/google/maps/android/data/kml/KmlContainer", DoNotGenerateAcw = true)]
    public class KmlContainer : global::Java.Lang.Object
    {
        /// <summary>
        /// Gives the JNI class handle for the Java KmlContainer type, which _members resolves from
        /// the registered class name; the new modifier hides the base class's own class_ref.
        /// </summary>
        internal static new IntPtr class_ref
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        /// <summary>
        /// Returns this class's own member table, so the base Java.Lang.Object helpers look up
        /// methods on the KmlContainer Java type rather than on java.lang.Object.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get
            {
                return _members;
            }
        }

        /// <summary>
        /// Together with ThresholdType, marks the Java class and managed type this binding level
        /// stands for, so the runtime can handle instances of managed subclasses that derive from
        /// it.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        /// <summary>
        /// Returns the managed type recorded in _members, which is KmlContainer because that type
        /// is passed when _members is built.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get
            {
                return _members.ManagedPeerType;
            }
        }

        /// <summary>
        /// Wraps an existing Java object; transfer says whether the new wrapper takes over the
        /// given JNI reference or leaves it with the caller, and no other constructor is declared
        /// here.
        /// </summary>
        protected KmlContainer (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        // Java name: 'getContainerId'
        static Delegate cb_getContainerId;
#pragma warning disable 0169
        /// <summary>
        /// Builds the marshalling delegate on the first request and returns the cached one
        /// afterwards; the runtime finds this method by the name given in the Register attribute on
        /// ContainerId.
        /// </summary>
        static Delegate GetGetContainerIdHandler ()
        {
            if (cb_getContainerId == null)
                cb_getContainerId = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetContainerId);
            return cb_getContainerId;
        }

        /// <summary>
        /// Entry point for Java calls into a managed override: it looks up the managed peer for
        /// native__this and reads ContainerId, which can dispatch to a subclass override.
        /// </summary>
        static IntPtr n_GetContainerId (IntPtr jnienv, IntPtr native__this)
        {
            // DoNotTransfer is used because the this reference belongs to the calling Java frame
            // and must not be released by the wrapper.
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            // Turns the managed string into a new Java string reference that is handed back to the
            // Java caller.
            return JNIEnv.NewString (__this.ContainerId);
        }
#pragma warning restore 0169

        /// <summary>
        /// Reads the Java container's id string by calling getContainerId virtually, so a Java
        /// subclass override is also honoured.
        /// </summary>
        public virtual unsafe global::System.String ContainerId
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getContainerId' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getContainerId", "()Ljava/lang/String;", "GetGetContainerIdHandler")]
            get {
                // The key joins the Java method name and its JNI signature; the empty parentheses
                // mean no arguments and Ljava/lang/String; means a String result.
                const string __id = "getContainerId.()Ljava/lang/String;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// TransferLocalRef lets GetString take the returned local reference, build the
				// managed string from it and release it, so no JNI local reference is left behind.
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getContainers'
        static Delegate cb_getContainers;
#pragma warning disable 0169
        /// <summary>
        /// Same lazy caching pattern as GetGetContainerIdHandler, here for getContainers.
        /// </summary>
        static Delegate GetGetContainersHandler ()
        {
            if (cb_getContainers == null)
                cb_getContainers = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetContainers);
            return cb_getContainers;
        }

        /// <summary>
        /// Reads the managed Containers value and hands it back to Java as a new local reference
        /// through ToLocalJniHandle.
        /// </summary>
        static IntPtr n_GetContainers (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.Containers);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the nested containers as a Java Iterable wrapper; items come back as Java
        /// objects and the caller has to convert them to the expected peer type.
        /// </summary>
        public virtual unsafe global::Java.Lang.IIterable Containers
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getContainers' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getContainers", "()Ljava/lang/Iterable;", "GetGetContainersHandler")]
            get {
                const string __id = "getContainers.()Ljava/lang/Iterable;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// The peer wrapper takes over the returned local reference because
				// TransferLocalRef is passed.
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getGroundOverlays'
        static Delegate cb_getGroundOverlays;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getGroundOverlays on its first request.
        /// </summary>
        static Delegate GetGetGroundOverlaysHandler ()
        {
            if (cb_getGroundOverlays == null)
                cb_getGroundOverlays = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetGroundOverlays);
            return cb_getGroundOverlays;
        }

        /// <summary>
        /// Java-to-managed bridge for GroundOverlays, returning the managed result as a JNI local
        /// reference.
        /// </summary>
        static IntPtr n_GetGroundOverlays (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.GroundOverlays);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the container's ground overlays as a Java Iterable; each item can be wrapped as
        /// KmlGroundOverlay, the second class in this file.
        /// </summary>
        public virtual unsafe global::Java.Lang.IIterable GroundOverlays
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getGroundOverlays' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getGroundOverlays", "()Ljava/lang/Iterable;", "GetGetGroundOverlaysHandler")]
            get {
                const string __id = "getGroundOverlays.()Ljava/lang/Iterable;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'hasContainers'
        static Delegate cb_hasContainers;
#pragma warning disable 0169
        /// <summary>
        /// The delegate type matches n_HasContainers: the JNI environment and this pointers in, a
        /// boolean out.
        /// </summary>
        static Delegate GetHasContainersHandler ()
        {
            if (cb_hasContainers == null)
                cb_hasContainers = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasContainers);
            return cb_hasContainers;
        }

        /// <summary>
        /// Boolean results need no reference conversion, so the managed value is returned directly
        /// to Java.
        /// </summary>
        static bool n_HasContainers (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.HasContainers;
        }
#pragma warning restore 0169

        /// <summary>
        /// Asks the Java object whether it holds nested containers; a caller can test this before
        /// it iterates Containers.
        /// </summary>
        public virtual unsafe bool HasContainers
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='hasContainers' and count(parameter)=0]"
            [global::Android.Runtime.Register ("hasContainers", "()Z", "GetHasContainersHandler")]
            get {
                const string __id = "hasContainers.()Z";
			try {
				// InvokeVirtualBooleanMethod returns a plain bool, so unlike the object getters
				// there is no local reference to release.
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
            }
        }

        // Java name: 'hasPlacemarks'
        static Delegate cb_hasPlacemarks;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for hasPlacemarks on its first request.
        /// </summary>
        static Delegate GetHasPlacemarksHandler ()
        {
            if (cb_hasPlacemarks == null)
                cb_hasPlacemarks = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasPlacemarks);
            return cb_hasPlacemarks;
        }

        /// <summary>
        /// Java-to-managed bridge that forwards to the HasPlacemarks property, which may be
        /// overridden.
        /// </summary>
        static bool n_HasPlacemarks (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.HasPlacemarks;
        }
#pragma warning restore 0169

        /// <summary>
        /// Reports whether the Java container holds placemarks; the Z in the signature marks a
        /// boolean return.
        /// </summary>
        public virtual unsafe bool HasPlacemarks
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='hasPlacemarks' and count(parameter)=0]"
            [global::Android.Runtime.Register ("hasPlacemarks", "()Z", "GetHasPlacemarksHandler")]
            get {
                const string __id = "hasPlacemarks.()Z";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
            }
        }

        // Java name: 'hasProperties'
        static Delegate cb_hasProperties;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for hasProperties on its first request.
        /// </summary>
        static Delegate GetHasPropertiesHandler ()
        {
            if (cb_hasProperties == null)
                cb_hasProperties = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasProperties);
            return cb_hasProperties;
        }

        /// <summary>
        /// Java-to-managed bridge that forwards to the HasProperties property.
        /// </summary>
        static bool n_HasProperties (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return __this.HasProperties;
        }
#pragma warning restore 0169

        /// <summary>
        /// Reports whether the Java container has any properties, as opposed to HasProperty, which
        /// checks a single key.
        /// </summary>
        public virtual unsafe bool HasProperties
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='hasProperties' and count(parameter)=0]"
            [global::Android.Runtime.Register ("hasProperties", "()Z", "GetHasPropertiesHandler")]
            get {
                const string __id = "hasProperties.()Z";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			} finally {
			}
            }
        }

        // Java name: 'getPlacemarks'
        static Delegate cb_getPlacemarks;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getPlacemarks on its first request.
        /// </summary>
        static Delegate GetGetPlacemarksHandler ()
        {
            if (cb_getPlacemarks == null)
                cb_getPlacemarks = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetPlacemarks);
            return cb_getPlacemarks;
        }

        /// <summary>
        /// Converts the managed Placemarks result into a JNI local reference for the Java caller.
        /// </summary>
        static IntPtr n_GetPlacemarks (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.Placemarks);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the container's placemarks as a Java Iterable wrapper around the object Java
        /// returns.
        /// </summary>
        public virtual unsafe global::Java.Lang.IIterable Placemarks
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getPlacemarks' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getPlacemarks", "()Ljava/lang/Iterable;", "GetGetPlacemarksHandler")]
            get {
                const string __id = "getPlacemarks.()Ljava/lang/Iterable;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getProperties'
        static Delegate cb_getProperties;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getProperties on its first request.
        /// </summary>
        static Delegate GetGetPropertiesHandler ()
        {
            if (cb_getProperties == null)
                cb_getProperties = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetProperties);
            return cb_getProperties;
        }

        /// <summary>
        /// Java-to-managed bridge for Properties; the returned reference belongs to the Java
        /// caller.
        /// </summary>
        static IntPtr n_GetProperties (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.Properties);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the container's properties as a Java Iterable, for example to list them all
        /// instead of querying each key through GetProperty.
        /// </summary>
        public virtual unsafe global::Java.Lang.IIterable Properties
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getProperties' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getProperties", "()Ljava/lang/Iterable;", "GetGetPropertiesHandler")]
            get {
                const string __id = "getProperties.()Ljava/lang/Iterable;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getProperty'
        static Delegate cb_getProperty_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// The PPL_L delegate type adds one object argument, the property name, to the environment
        /// and this pointers and returns an object reference.
        /// </summary>
        static Delegate GetGetProperty_Ljava_lang_String_Handler ()
        {
            if (cb_getProperty_Ljava_lang_String_ == null)
                cb_getProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetProperty_Ljava_lang_String_);
            return cb_getProperty_Ljava_lang_String_;
        }

        /// <summary>
        /// Turns the Java string argument into a managed string before it calls GetProperty on the
        /// managed peer.
        /// </summary>
        static IntPtr n_GetProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_propertyName)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            // DoNotTransfer leaves the argument reference with the Java caller, who still owns it.
            string propertyName = JNIEnv.GetString (native_propertyName, JniHandleOwnership.DoNotTransfer);
            // The managed result goes back to Java as a newly created Java string reference.
            IntPtr __ret = JNIEnv.NewString (__this.GetProperty (propertyName));
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("getProperty", "(Ljava/lang/String;)Ljava/lang/String;", "GetGetProperty_Ljava_lang_String_Handler")]
        public virtual unsafe string GetProperty (string propertyName)
        {
            // Signature with one String parameter and a String result; GetProperty("name") looks
            // up this key in _members, which supplies the method ID.
            const string __id = "getProperty.(Ljava/lang/String;)Ljava/lang/String;";
		// Creates a JNI local reference for the argument; it has to be deleted in the finally
		// block, otherwise each call would leave one local reference alive in the current JNI
		// frame.
		IntPtr native_propertyName = JNIEnv.NewString (propertyName);
			try {
				// One stack slot is enough for the single argument, and it is discarded when the
				// method returns, so no heap allocation happens per call.
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_propertyName);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Runs even when the Java call throws, so the argument reference is released on
				// every path out of the call.
				JNIEnv.DeleteLocalRef (native_propertyName);
			}
        }

        // Java name: 'getStyle'
        static Delegate cb_getStyle_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getStyle on its first request.
        /// </summary>
        static Delegate GetGetStyle_Ljava_lang_String_Handler ()
        {
            if (cb_getStyle_Ljava_lang_String_ == null)
                cb_getStyle_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetStyle_Ljava_lang_String_);
            return cb_getStyle_Ljava_lang_String_;
        }

        /// <summary>
        /// Converts the style id argument, calls the managed GetStyle and returns the KmlStyle peer
        /// to Java as a local reference.
        /// </summary>
        static IntPtr n_GetStyle_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_styleID)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string styleID = JNIEnv.GetString (native_styleID, JniHandleOwnership.DoNotTransfer);
            IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.GetStyle (styleID));
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getStyle' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("getStyle", "(Ljava/lang/String;)Lcom/google/maps/android/data/kml/KmlStyle;", "GetGetStyle_Ljava_lang_String_Handler")]
        public virtual unsafe global::Android.Gms.Maps.Utils.Data.Kml.KmlStyle GetStyle (string styleID)
        {
            // The signature shows a String parameter and a KmlStyle result from the same Java
            // package.
            const string __id = "getStyle.(Ljava/lang/String;)Lcom/google/maps/android/data/kml/KmlStyle;";
		// Local reference for the style id, released in the finally block after the call.
		IntPtr native_styleID = JNIEnv.NewString (styleID);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_styleID);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// Wraps the returned Java KmlStyle in its managed peer type; the peer takes over
				// the local reference.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlStyle> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_styleID);
			}
        }

        // Java name: 'getStyleIdFromMap'
        static Delegate cb_getStyleIdFromMap_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getStyleIdFromMap on its first request.
        /// </summary>
        static Delegate GetGetStyleIdFromMap_Ljava_lang_String_Handler ()
        {
            if (cb_getStyleIdFromMap_Ljava_lang_String_ == null)
                cb_getStyleIdFromMap_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetStyleIdFromMap_Ljava_lang_String_);
            return cb_getStyleIdFromMap_Ljava_lang_String_;
        }

        /// <summary>
        /// Java-to-managed bridge that converts the style id argument and returns the managed
        /// string result as a new Java string.
        /// </summary>
        static IntPtr n_GetStyleIdFromMap_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_styleID)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string styleID = JNIEnv.GetString (native_styleID, JniHandleOwnership.DoNotTransfer);
            IntPtr __ret = JNIEnv.NewString (__this.GetStyleIdFromMap (styleID));
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='getStyleIdFromMap' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("getStyleIdFromMap", "(Ljava/lang/String;)Ljava/lang/String;", "GetGetStyleIdFromMap_Ljava_lang_String_Handler")]
        public virtual unsafe string GetStyleIdFromMap (string styleID)
        {
            // Passes a style id and gets back another style id string from the Java side; the
            // mapping itself is resolved in Java.
            const string __id = "getStyleIdFromMap.(Ljava/lang/String;)Ljava/lang/String;";
		// The argument follows the same pattern: create a local reference, pass it in one stack
		// slot, delete it in finally.
		IntPtr native_styleID = JNIEnv.NewString (styleID);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_styleID);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_styleID);
			}
        }

        // Java name: 'hasProperty'
        static Delegate cb_hasProperty_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for hasProperty on its first request.
        /// </summary>
        static Delegate GetHasProperty_Ljava_lang_String_Handler ()
        {
            if (cb_hasProperty_Ljava_lang_String_ == null)
                cb_hasProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_HasProperty_Ljava_lang_String_);
            return cb_hasProperty_Ljava_lang_String_;
        }

        /// <summary>
        /// Java-to-managed bridge that converts the key and returns the managed HasProperty result.
        /// </summary>
        static bool n_HasProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_keyValue)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlContainer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string keyValue = JNIEnv.GetString (native_keyValue, JniHandleOwnership.DoNotTransfer);
            bool __ret = __this.HasProperty (keyValue);
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlContainer']/method[@name='hasProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("hasProperty", "(Ljava/lang/String;)Z", "GetHasProperty_Ljava_lang_String_Handler")]
        public virtual unsafe bool HasProperty (string keyValue)
        {
            // Checks a single property key on the Java object; the result is a bool, so only the
            // argument reference needs cleanup.
            const string __id = "hasProperty.(Ljava/lang/String;)Z";
		IntPtr native_keyValue = JNIEnv.NewString (keyValue);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_keyValue);
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				// Deletes the key's local reference whether or not the Java call succeeded.
				JNIEnv.DeleteLocalRef (native_keyValue);
			}
        }

        /// <summary>
        /// Binds the peer table to the Java class name and to KmlContainer; every __id in this
        /// class is looked up through it, and the threshold and class_ref members read their
        /// handles from it.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/kml/KmlContainer", typeof (KmlContainer));
    }

    // Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']"
    [global::Android.Runtime.Register ("com/google/maps/android/data/kml/KmlGroundOverlay", DoNotGenerateAcw = true)]
    public class KmlGroundOverlay : global::Java.Lang.Object
    {
        /// <summary>
        /// JNI class handle for the Java KmlGroundOverlay type, resolved from its own _members
        /// table rather than the container's.
        /// </summary>
        internal static new IntPtr class_ref
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        /// <summary>
        /// Gives the base helpers the ground overlay's member table, so method lookups target the
        /// KmlGroundOverlay Java type.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get
            {
                return _members;
            }
        }

        /// <summary>
        /// The Java class handle for this binding level, used together with ThresholdType the same
        /// way as in KmlContainer.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get
            {
                return _members.JniPeerType.PeerReference.Handle;
            }
        }

        /// <summary>
        /// Returns KmlGroundOverlay, the managed type registered in this class's _members.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        [global::System.ComponentModel.EditorBrowsable(global::System.ComponentModel.EditorBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get
            {
                return _members.ManagedPeerType;
            }
        }

        /// <summary>
        /// Wraps an existing Java ground overlay reference; instances normally come from Java, for
        /// example as items of KmlContainer.GroundOverlays.
        /// </summary>
        protected KmlGroundOverlay (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
        {
        }

        // Java name: 'getImageUrl'
        static Delegate cb_getImageUrl;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getImageUrl on its first request.
        /// </summary>
        static Delegate GetGetImageUrlHandler ()
        {
            if (cb_getImageUrl == null)
                cb_getImageUrl = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetImageUrl);
            return cb_getImageUrl;
        }

        /// <summary>
        /// Java-to-managed bridge that returns the managed ImageUrl as a new Java string.
        /// </summary>
        static IntPtr n_GetImageUrl (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.NewString (__this.ImageUrl);
        }
#pragma warning restore 0169

        /// <summary>
        /// Reads the overlay's image URL string from the Java object.
        /// </summary>
        public virtual unsafe global::System.String ImageUrl
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']/method[@name='getImageUrl' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getImageUrl", "()Ljava/lang/String;", "GetGetImageUrlHandler")]
            get {
                const string __id = "getImageUrl.()Ljava/lang/String;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// The returned local reference becomes a managed string and is released through
				// TransferLocalRef.
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getLatLngBox'
        static Delegate cb_getLatLngBox;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for getLatLngBox on its first request.
        /// </summary>
        static Delegate GetGetLatLngBoxHandler ()
        {
            if (cb_getLatLngBox == null)
                cb_getLatLngBox = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetLatLngBox);
            return cb_getLatLngBox;
        }

        /// <summary>
        /// Converts the managed LatLngBox peer back to a Java reference for the caller.
        /// </summary>
        static IntPtr n_GetLatLngBox (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.LatLngBox);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the overlay's bounding box as the maps model LatLngBounds peer type instead of a
        /// KML-specific type.
        /// </summary>
        public virtual unsafe global::Android.Gms.Maps.Model.LatLngBounds LatLngBox
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']/method[@name='getLatLngBox' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getLatLngBox", "()Lcom/google/android/gms/maps/model/LatLngBounds;", "GetGetLatLngBoxHandler")]
            get {
                const string __id = "getLatLngBox.()Lcom/google/android/gms/maps/model/LatLngBounds;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// Wraps the Java LatLngBounds in the existing Android.Gms.Maps.Model binding and
				// takes over the local reference.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLngBounds> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getProperties'
        static Delegate cb_getProperties;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for this class's getProperties; it is a separate static from the one
        /// in KmlContainer.
        /// </summary>
        static Delegate GetGetPropertiesHandler ()
        {
            if (cb_getProperties == null)
                cb_getProperties = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetProperties);
            return cb_getProperties;
        }

        /// <summary>
        /// Java-to-managed bridge for the overlay's Properties.
        /// </summary>
        static IntPtr n_GetProperties (IntPtr jnienv, IntPtr native__this)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            return JNIEnv.ToLocalJniHandle (__this.Properties);
        }
#pragma warning restore 0169

        /// <summary>
        /// Returns the overlay's properties as a Java Iterable, the same shape as
        /// KmlContainer.Properties.
        /// </summary>
        public virtual unsafe global::Java.Lang.IIterable Properties
        {
            // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']/method[@name='getProperties' and count(parameter)=0]"
            [global::Android.Runtime.Register ("getProperties", "()Ljava/lang/Iterable;", "GetGetPropertiesHandler")]
            get {
                const string __id = "getProperties.()Ljava/lang/Iterable;";
			try {
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
            }
        }

        // Java name: 'getProperty'
        static Delegate cb_getProperty_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for this class's getProperty on its first request.
        /// </summary>
        static Delegate GetGetProperty_Ljava_lang_String_Handler ()
        {
            if (cb_getProperty_Ljava_lang_String_ == null)
                cb_getProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetProperty_Ljava_lang_String_);
            return cb_getProperty_Ljava_lang_String_;
        }

        /// <summary>
        /// Converts the key argument, calls the managed GetProperty and returns the result as a new
        /// Java string.
        /// </summary>
        static IntPtr n_GetProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_keyValue)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string keyValue = JNIEnv.GetString (native_keyValue, JniHandleOwnership.DoNotTransfer);
            IntPtr __ret = JNIEnv.NewString (__this.GetProperty (keyValue));
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']/method[@name='getProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("getProperty", "(Ljava/lang/String;)Ljava/lang/String;", "GetGetProperty_Ljava_lang_String_Handler")]
        public virtual unsafe string GetProperty (string keyValue)
        {
            // Same String-to-String signature as KmlContainer.GetProperty, but it resolves against
            // the KmlGroundOverlay Java class through this class's _members.
            const string __id = "getProperty.(Ljava/lang/String;)Ljava/lang/String;";
		// Local reference for the key; the finally block deletes it after the call.
		IntPtr native_keyValue = JNIEnv.NewString (keyValue);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_keyValue);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_keyValue);
			}
        }

        // Java name: 'hasProperty'
        static Delegate cb_hasProperty_Ljava_lang_String_;
#pragma warning disable 0169
        /// <summary>
        /// Caches the delegate for this class's hasProperty on its first request.
        /// </summary>
        static Delegate GetHasProperty_Ljava_lang_String_Handler ()
        {
            if (cb_hasProperty_Ljava_lang_String_ == null)
                cb_hasProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_HasProperty_Ljava_lang_String_);
            return cb_hasProperty_Ljava_lang_String_;
        }

        /// <summary>
        /// Java-to-managed bridge that returns the managed HasProperty result directly as a bool.
        /// </summary>
        static bool n_HasProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_keyValue)
        {
            global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Kml.KmlGroundOverlay> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
            string keyValue = JNIEnv.GetString (native_keyValue, JniHandleOwnership.DoNotTransfer);
            bool __ret = __this.HasProperty (keyValue);
            return __ret;
        }
#pragma warning restore 0169

        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.kml']/class[@name='KmlGroundOverlay']/method[@name='hasProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
        [global::Android.Runtime.Register ("hasProperty", "(Ljava/lang/String;)Z", "GetHasProperty_Ljava_lang_String_Handler")]
        public virtual unsafe bool HasProperty (string keyValue)
        {
            // Checks one property key on the overlay; the boolean result has no reference to
            // release.
            const string __id = "hasProperty.(Ljava/lang/String;)Z";
		IntPtr native_keyValue = JNIEnv.NewString (keyValue);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_keyValue);
				var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				// Releases the key's local reference on both the normal and the exception path.
				JNIEnv.DeleteLocalRef (native_keyValue);
			}
        }

        /// <summary>
        /// Peer table for KmlGroundOverlay, keyed by its Java class name; each __id in this class
        /// is resolved through it.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/kml/KmlGroundOverlay", typeof (KmlGroundOverlay));
    }
}
