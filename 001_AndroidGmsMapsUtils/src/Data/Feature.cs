/*
 * Exposes a Java feature object, which holds a geometry, a string id and string-keyed string
 * properties, to C# by forwarding each method through JNI. Managed calls go through the shared
 * static _members table: it finds Java members by name-and-signature strings, invokes them
 * virtually on the Java peer, and converts results back to C# strings or wrapper objects while
 * releasing the local references. Calls from Java go the other way. For each overridable member,
 * the Register attribute names a Get…Handler method that lazily builds and caches a delegate to an
 * n_ method. That n_ method finds the managed peer, calls the C# virtual member and marshals the
 * result back to Java, so a C# subclass override also answers Java callers. Construction must run
 * StartCreateInstance, SetHandle and FinishCreateInstance in that order.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using System.Reflection;
using Java.Interop;
using Java.Lang;

namespace Android.Gms.Maps.Utils.Data
{
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']"
	[Register("com/google/maps/android/data/Feature", DoNotGenerateAcw = true)]
	public class Feature : global::Java.Util.Observable
	{
	
	
		// Metadata.xml XPath field reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/field[@name='mId']"
		[Register ("mId")]
		protected string MId {
			// Reads the Java field named mId, whose JNI type is String, directly rather than
			// through a getter. TransferLocalRef lets GetString take ownership of the returned
			// local reference and free it after copying the text into a managed string.
			get {
				const string __id = "mId.Ljava/lang/String;";
				var __v = _members.InstanceFields.GetObjectValue (__id, this);
				return JNIEnv.GetString (__v.Handle, JniHandleOwnership.TransferLocalRef);
			}
			set  {
				const string __id = "mId.Ljava/lang/String;";			
				// NewString makes a Java string local reference that the field assignment does not
				// consume. The finally block deletes it even if SetValue throws, so repeated sets
				// do not fill the JNI local reference table.
				IntPtr native_value = JNIEnv.NewString (value);
				try {
					_members.InstanceFields.SetValue (__id, this, new JniObjectReference (native_value));
				}
				finally {
					JNIEnv.DeleteLocalRef (native_value);
				}
			}
		}
		/// <summary>
		/// The single lookup table for every field, method and constructor of the Java class; each
		/// member access in this file passes a name-plus-signature key to it, so a key that does
		/// not match the Java declaration fails at call time rather than compile time.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/Feature", typeof (Feature));
	
		/// <summary>
		/// Raw JNI class handle for the Java class; `new` hides the inherited Observable member so
		/// code asking Feature for its class gets this class, not the base one.
		/// </summary>
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}
	
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Returning this class's table makes inherited Java.Lang.Object code resolve members
			// against the Feature Java class instead of the base class's table.
			get {
				return _members;
			}
		}
	
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get {
				// ThresholdClass and ThresholdType hand the base object machinery this wrapper's
				// Java class handle and managed type, both taken from _members so the two always
				// describe the same class.
				return _members.JniPeerType.PeerReference.Handle;
			}
		}
	
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get {
				return _members.ManagedPeerType;
			}
		}
	
		/// <summary>
		/// Wraps a Java object that already exists; transfer states whether this wrapper takes over
		/// the given reference. GetObject calls use this path when Java returns a Feature that has
		/// no managed wrapper yet.
		/// </summary>
		protected Feature (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/constructor[@name='Feature' and count(parameter)=3 and parameter[1][@type='com.google.maps.android.data.Geometry'] and parameter[2][@type='java.lang.String'] and parameter[3][@type='java.util.Map']]"
		[Register (".ctor", "(Lcom/google/maps/android/data/Geometry;Ljava/lang/String;Ljava/util/Map;)V", "")]
		public unsafe Feature (global::Android.Gms.Maps.Utils.Data.IGeometry featureGeometry, string id, global::System.Collections.Generic.IDictionary<string, string> properties) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// Key for the three-argument Java constructor taking a Geometry, a String and a Map.
			const string __id = "(Lcom/google/maps/android/data/Geometry;Ljava/lang/String;Ljava/util/Map;)V";

			// Handle is already non-zero when this constructor runs for a Java object that was
			// created first. Returning then prevents a second Java instance from being made and
			// attached.
			if (Handle != IntPtr.Zero)
				return;

			// Both conversions create local references that the finally block deletes after
			// construction, whether or not it succeeds.
			IntPtr native_id = JNIEnv.NewString (id);
			IntPtr native_properties = global::Android.Runtime.JavaDictionary<string, string>.ToLocalJniHandle (properties);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// A null geometry becomes a null Java reference; otherwise the cast assumes the
				// IGeometry implementation is a Java.Lang.Object peer and throws
				// InvalidCastException if it is not.
				__args [0] = new JniArgumentValue ((featureGeometry == null) ? IntPtr.Zero : ((global::Java.Lang.Object) featureGeometry).Handle);
				__args [1] = new JniArgumentValue (native_id);
				__args [2] = new JniArgumentValue (native_properties);
				// StartCreateInstance receives GetType() so a C# subclass can map to its own Java
				// type. SetHandle then binds the new Java object to this wrapper before
				// FinishCreateInstance completes construction with the same arguments, so any
				// callback during construction finds this instance; reordering these steps breaks
				// that binding.
				var __r = _members.InstanceMethods.StartCreateInstance (__id, GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_id);
				JNIEnv.DeleteLocalRef (native_properties);
				// Only raw handles were passed to JNI, so KeepAlive keeps the managed argument
				// objects reachable until the call returns; without it the GC could collect them
				// and release their Java objects mid-call.
				GC.KeepAlive (featureGeometry);
				GC.KeepAlive (properties);
			}
		}

		/// <summary>
		/// Cached connector delegate, created on the first GetGetGeometryHandler call and reused
		/// afterwards; the other cb_ fields below follow the same pattern for their members.
		/// </summary>
		static Delegate cb_getGeometry;
#pragma warning disable 0169
		/// <summary>
		/// Named as the third Register argument on the Geometry getter, which is how the runtime
		/// finds it when wiring Java's getGeometry to managed code for a subclass.
		/// </summary>
		static Delegate GetGetGeometryHandler ()
		{
			if (cb_getGeometry == null)
				cb_getGeometry = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetGeometry);
			return cb_getGeometry;
		}

		/// <summary>
		/// Entry point from Java. DoNotTransfer leaves ownership of native__this with the Java
		/// caller, the virtual Geometry is read so a C# override is honoured, and a fresh local
		/// reference is returned for Java to own.
		/// </summary>
		static IntPtr n_GetGeometry (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.Geometry);
		}
#pragma warning restore 0169

		public virtual unsafe global::Android.Gms.Maps.Utils.Data.IGeometry Geometry {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='getGeometry' and count(parameter)=0]"
			[Register ("getGeometry", "()Lcom/google/maps/android/data/Geometry;", "GetGetGeometryHandler")]
			get {
				const string __id = "getGeometry.()Lcom/google/maps/android/data/Geometry;";
				// Virtual invocation means a Java subclass override of getGeometry is used. The
				// trailing `!` only silences the nullable warning, so a null Java result still
				// comes back as null.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.IGeometry> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			}
		}

		static Delegate cb_hasGeometry;
#pragma warning disable 0169
		static Delegate GetHasGeometryHandler ()
		{
			if (cb_hasGeometry == null)
				cb_hasGeometry = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasGeometry);
			return cb_hasGeometry;
		}

		/// <summary>
		/// A primitive boolean crosses JNI by value, so unlike the object-returning callbacks there
		/// is no reference to create or release.
		/// </summary>
		static bool n_HasGeometry (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return __this.HasGeometry;
		}
#pragma warning restore 0169

		public virtual unsafe bool HasGeometry {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='hasGeometry' and count(parameter)=0]"
			[Register ("hasGeometry", "()Z", "GetHasGeometryHandler")]
			get {
				const string __id = "hasGeometry.()Z";
				// Same shape as HasGeometry: no arguments and a boolean result, so there is no
				// finally block.
				bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			}
		}

		static Delegate cb_hasProperties;
#pragma warning disable 0169
		static Delegate GetHasPropertiesHandler ()
		{
			if (cb_hasProperties == null)
				cb_hasProperties = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasProperties);
			return cb_hasProperties;
		}

		static bool n_HasProperties (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Returns the managed override's answer straight to Java.
			return __this.HasProperties;
		}
#pragma warning restore 0169

		public virtual unsafe bool HasProperties {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='hasProperties' and count(parameter)=0]"
			[Register ("hasProperties", "()Z", "GetHasPropertiesHandler")]
			get {
				const string __id = "hasProperties.()Z";
				bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
				return __rm;
			}
		}

		static Delegate cb_getId;
#pragma warning disable 0169
		static Delegate GetGetIdHandler ()
		{
			if (cb_getId == null)
				cb_getId = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetId);
			return cb_getId;
		}

		/// <summary>
		/// The managed string result is turned into a new Java string local reference with
		/// NewString, not ToLocalJniHandle, because a C# string has no Java peer.
		/// </summary>
		static IntPtr n_GetId (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.NewString (__this.Id);
		}
#pragma warning restore 0169

		public virtual unsafe string Id {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='getId' and count(parameter)=0]"
			[Register ("getId", "()Ljava/lang/String;", "GetGetIdHandler")]
			get {
				const string __id = "getId.()Ljava/lang/String;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				// Copies the Java string into a managed string and frees the local reference in
				// the same step.
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_getProperties;
#pragma warning disable 0169
		static Delegate GetGetPropertiesHandler ()
		{
			if (cb_getProperties == null)
				cb_getProperties = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetProperties);
			return cb_getProperties;
		}

		/// <summary>
		/// Passes the managed Properties result back to Java as a local reference; the element type
		/// is left to Java.
		/// </summary>
		static IntPtr n_GetProperties (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.Properties);
		}
#pragma warning restore 0169

		public virtual unsafe global::Java.Lang.IIterable Properties {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='getProperties' and count(parameter)=0]"
			[Register ("getProperties", "()Ljava/lang/Iterable;", "GetGetPropertiesHandler")]
			get {
				const string __id = "getProperties.()Ljava/lang/Iterable;";
				// The result stays a Java IIterable rather than a managed dictionary, so callers
				// iterate Java objects and must convert elements themselves.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			}
		}

		static Delegate cb_getPropertyKeys;
#pragma warning disable 0169
		static Delegate GetGetPropertyKeysHandler ()
		{
			if (cb_getPropertyKeys == null)
				cb_getPropertyKeys = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetPropertyKeys);
			return cb_getPropertyKeys;
		}

		/// <summary>
		/// Mirrors n_GetProperties for the key iterable.
		/// </summary>
		static IntPtr n_GetPropertyKeys (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.PropertyKeys);
		}
#pragma warning restore 0169

		public virtual unsafe global::Java.Lang.IIterable PropertyKeys {
			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='getPropertyKeys' and count(parameter)=0]"
			[Register ("getPropertyKeys", "()Ljava/lang/Iterable;", "GetGetPropertyKeysHandler")]
			get {
				const string __id = "getPropertyKeys.()Ljava/lang/Iterable;";
				// Also returned as a raw Java IIterable, with ownership of the local reference
				// moved into the wrapper.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			}
		}

		static Delegate cb_getProperty_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetGetProperty_Ljava_lang_String_Handler ()
		{
			if (cb_getProperty_Ljava_lang_String_ == null)
				cb_getProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetProperty_Ljava_lang_String_);
			return cb_getProperty_Ljava_lang_String_;
		}

		/// <summary>
		/// Converts the Java argument without taking ownership, calls the possibly overridden
		/// GetProperty, and wraps its string result in a new Java string.
		/// </summary>
		static IntPtr n_GetProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_property)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			string? property = JNIEnv.GetString (native_property, JniHandleOwnership.DoNotTransfer)!;
			IntPtr __ret = JNIEnv.NewString (__this.GetProperty (property));
			return __ret;
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='getProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("getProperty", "(Ljava/lang/String;)Ljava/lang/String;", "GetGetProperty_Ljava_lang_String_Handler")]
		public virtual unsafe string GetProperty (string property)
		{
			// Each string-argument wrapper below creates a temporary Java string, invokes
			// virtually, copies the result and deletes the temporary in finally, even when the
			// Java method throws.
			const string __id = "getProperty.(Ljava/lang/String;)Ljava/lang/String;";
			var native_property = JNIEnv.NewString (property);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_property);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_property);
			}
		}

		static Delegate cb_hasProperty_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetHasProperty_Ljava_lang_String_Handler ()
		{
			if (cb_hasProperty_Ljava_lang_String_ == null)
				cb_hasProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_HasProperty_Ljava_lang_String_);
			return cb_hasProperty_Ljava_lang_String_;
		}

		static bool n_HasProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_property)
		{
			// Like the other argument callbacks, the string argument is read without ownership
			// because Java still holds it.
			global::Android.Gms.Maps.Utils.Data.Feature? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			string? property = JNIEnv.GetString (native_property, JniHandleOwnership.DoNotTransfer)!;
			bool __ret = __this.HasProperty (property);
			return __ret;
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='hasProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("hasProperty", "(Ljava/lang/String;)Z", "GetHasProperty_Ljava_lang_String_Handler")]
		public virtual unsafe bool HasProperty (string property)
		{
			// Returns a primitive, so only the argument's local reference needs cleanup.
			const string __id = "hasProperty.(Ljava/lang/String;)Z";
			var native_property = JNIEnv.NewString (property);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_property);
				bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				JNIEnv.DeleteLocalRef (native_property);
			}
		}

		static Delegate cb_removeProperty_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetRemoveProperty_Ljava_lang_String_Handler ()
		{
			if (cb_removeProperty_Ljava_lang_String_ == null)
				cb_removeProperty_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_RemoveProperty_Ljava_lang_String_);
			return cb_removeProperty_Ljava_lang_String_;
		}

		/// <summary>
		/// Reverse path for RemoveProperty; protected access on the managed side does not stop Java
		/// from calling in here.
		/// </summary>
		static IntPtr n_RemoveProperty_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_property)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			string? property = JNIEnv.GetString (native_property, JniHandleOwnership.DoNotTransfer)!;
			IntPtr __ret = JNIEnv.NewString (__this.RemoveProperty (property));
			return __ret;
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='removeProperty' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("removeProperty", "(Ljava/lang/String;)Ljava/lang/String;", "GetRemoveProperty_Ljava_lang_String_Handler")]
		protected virtual unsafe string RemoveProperty (string property)
		{
			// Protected, so only subclasses call it from C#. The string Java returns is copied
			// through unchanged, without any interpretation in managed code.
			const string __id = "removeProperty.(Ljava/lang/String;)Ljava/lang/String;";
			var native_property = JNIEnv.NewString (property);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_property);
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_property);
			}
		}

		static Delegate cb_setGeometry_Lcom_google_maps_android_data_Geometry_;
#pragma warning disable 0169
		static Delegate GetSetGeometry_Lcom_google_maps_android_data_Geometry_Handler ()
		{
			if (cb_setGeometry_Lcom_google_maps_android_data_Geometry_ == null)
				cb_setGeometry_Lcom_google_maps_android_data_Geometry_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetGeometry_Lcom_google_maps_android_data_Geometry_);
			return cb_setGeometry_Lcom_google_maps_android_data_Geometry_;
		}

		/// <summary>
		/// Both the feature and the geometry are looked up without ownership; a null
		/// native_geometry reaches SetGeometry as null.
		/// </summary>
		static void n_SetGeometry_Lcom_google_maps_android_data_Geometry_ (IntPtr jnienv, IntPtr native__this, IntPtr native_geometry)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			global::Android.Gms.Maps.Utils.Data.IGeometry geometry = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.IGeometry> (native_geometry, JniHandleOwnership.DoNotTransfer)!;
			__this.SetGeometry (geometry);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='setGeometry' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.Geometry']]"
		[Register ("setGeometry", "(Lcom/google/maps/android/data/Geometry;)V", "GetSetGeometry_Lcom_google_maps_android_data_Geometry_Handler")]
		protected virtual unsafe void SetGeometry (global::Android.Gms.Maps.Utils.Data.IGeometry geometry)
		{
			// No local reference is created here because the geometry handle belongs to its
			// wrapper; KeepAlive in the finally block keeps that wrapper alive through the call
			// instead.
			const string __id = "setGeometry.(Lcom/google/maps/android/data/Geometry;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				// Same null-to-zero and Java.Lang.Object cast rule as in the constructor.
				__args [0] = new JniArgumentValue (geometry == null ? IntPtr.Zero : ((global::Java.Lang.Object) geometry).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				GC.KeepAlive (geometry);
			}
		}

		static Delegate cb_setProperty_Ljava_lang_String_Ljava_lang_String_;
#pragma warning disable 0169
		static Delegate GetSetProperty_Ljava_lang_String_Ljava_lang_String_Handler ()
		{
			if (cb_setProperty_Ljava_lang_String_Ljava_lang_String_ == null)
				cb_setProperty_Ljava_lang_String_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPLL_L) n_SetProperty_Ljava_lang_String_Ljava_lang_String_);
			return cb_setProperty_Ljava_lang_String_Ljava_lang_String_;
		}

		/// <summary>
		/// Both string arguments are copied without ownership before calling the virtual
		/// SetProperty, whose result is returned to Java as a new string.
		/// </summary>
		static IntPtr n_SetProperty_Ljava_lang_String_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_property, IntPtr native_propertyValue)
		{
			global::Android.Gms.Maps.Utils.Data.Feature __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			string? property = JNIEnv.GetString (native_property, JniHandleOwnership.DoNotTransfer)!;
			string? propertyValue = JNIEnv.GetString (native_propertyValue, JniHandleOwnership.DoNotTransfer)!;
			IntPtr __ret = JNIEnv.NewString (__this.SetProperty (property, propertyValue));
			return __ret;
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Feature']/method[@name='setProperty' and count(parameter)=2 and parameter[1][@type='java.lang.String'] and parameter[2][@type='java.lang.String']]"
		[Register ("setProperty", "(Ljava/lang/String;Ljava/lang/String;)Ljava/lang/String;", "GetSetProperty_Ljava_lang_String_Ljava_lang_String_Handler")]
		protected virtual unsafe string SetProperty (string property, string propertyValue)
		{
			// Two temporary Java strings are created and both are deleted in finally. If the
			// second NewString throws, the first is not yet inside the try and is not deleted
			// here.
			const string __id = "setProperty.(Ljava/lang/String;Ljava/lang/String;)Ljava/lang/String;";
			var native_property = JNIEnv.NewString (property);
			var native_propertyValue = JNIEnv.NewString (propertyValue);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (native_property);
				__args [1] = new JniArgumentValue (native_propertyValue);
				// Invoked virtually with the two strings in declaration order, name then value;
				// swapping the array slots would silently store the value under the wrong key.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				JNIEnv.DeleteLocalRef (native_property);
				JNIEnv.DeleteLocalRef (native_propertyValue);
			}
		}
	}
}
