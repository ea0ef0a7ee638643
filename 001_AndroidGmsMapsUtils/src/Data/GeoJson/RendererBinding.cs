/*
 * Exposes the Java GeoJsonRenderer to managed code and lets Java call back into managed overrides.
 * Each Java method has two paths. A public virtual method marshals its arguments into JNI values
 * and calls the Java method through the shared _members table. A static n_ method receives calls
 * coming from Java, turns the raw handles back into managed wrappers and invokes that same virtual
 * method. Java finds each n_ method through the Get...Handler method named in its Register
 * attribute, which creates the delegate once and caches it in a static field.
 */
using Android.Runtime;
using Java.Interop;

#pragma warning disable 1591

namespace Android.Gms.Maps.Utils.Data.GeoJson {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']"
	[global::Android.Runtime.Register ("com/google/maps/android/data/geojson/GeoJsonRenderer", DoNotGenerateAcw=true)]
	public class GeoJsonRenderer : global::Android.Gms.Maps.Utils.Data.Renderer, global::Java.Util.IObserver {
		/// <summary>
		/// Single per-class table, shared by every instance, that resolves and caches the Java
		/// class and method IDs; all JNI calls below look methods up in it by their
		/// "name.signature" id string.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonRenderer", typeof (GeoJsonRenderer));

		/// <summary>
		/// Hides the base class's class_ref so that code referring to this type gets the JNI class
		/// handle of GeoJsonRenderer rather than that of Renderer.
		/// </summary>
		internal static new nint class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			// Returns this class's member table so that inherited members resolve against
			// GeoJsonRenderer, not Renderer.
			get { return _members; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override nint ThresholdClass {
			// Gives the base peer machinery this class's JNI handle, paired with ThresholdType
			// below.
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			// Managed type registered with _members, reported together with ThresholdClass above.
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java object; transfer says whether this wrapper takes ownership of the
		/// handle or leaves it with the caller.
		/// </summary>
		protected GeoJsonRenderer (nint javaReference, global::Android.Runtime.JniHandleOwnership transfer) : base (javaReference, transfer) {}

		/// <summary>
		/// Cached callback delegate, null until Java first asks for the addFeature handler.
		/// </summary>
		static global::System.Delegate? cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
#pragma warning disable 0169
		/// <summary>
		/// Creates the delegate on first request and returns the same instance afterwards; holding
		/// it in a static field keeps it reachable for as long as the class is loaded.
		/// </summary>
		static global::System.Delegate GetAddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler ()
		{
			if (cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ == null)
				cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ = JNINativeWrapper.CreateDelegate ((global::_JniMarshal_PPL_V) n_AddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_);
			return cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
		}

		/// <summary>
		/// Entry point for Java calls to addFeature: jnienv is the JNI environment, native__this
		/// the Java receiver and native_feature the argument handle.
		/// </summary>
		static void n_AddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ (nint jnienv, nint native__this, nint native_feature)
		{
			// DoNotTransfer leaves the JNI reference owned by the Java caller; the null-forgiving
			// operator assumes a wrapper can always be found for the receiver.
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer> (jnienv, native__this, global::Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
			// A null native_feature yields a null managed feature, which is passed on unchanged.
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature> (native_feature, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
			// Dispatches virtually, so a managed subclass override runs when Java calls
			// addFeature.
			__this.AddFeature (feature);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']/method[@name='addFeature' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.geojson.GeoJsonFeature']]"
[Register ("addFeature", "(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V", "GetAddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler")]
		public virtual unsafe void AddFeature (global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature)
		{
			// JNI method name plus signature: takes one GeoJsonFeature and returns void (V).
			const string __id = "addFeature.(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V";
			try {
				// Stack-allocated argument buffer sized to the Java parameter count, one slot
				// here.
				var __args = stackalloc JniArgumentValue [1];
				// A null feature is sent as a zero handle, which Java receives as null.
				__args [0] = new JniArgumentValue ((feature == null) ? global::System.IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
				// Calls the Java method on this object's handle through the ID cached in _members.
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				// Keeps the feature wrapper alive until the JNI call has returned, so its handle
				// cannot be collected or released while Java still uses it.
				global::System.GC.KeepAlive (feature);
			}
		}

		/// <summary>
		/// Cached delegate for the parameterless addLayerToMap callback.
		/// </summary>
		static global::System.Delegate? cb_addLayerToMap;
#pragma warning disable 0169
		/// <summary>
		/// Same lazy caching as the addFeature handler, but with the two-pointer marshal type
		/// because there are no arguments.
		/// </summary>
		static global::System.Delegate GetAddLayerToMapHandler ()
		{
			if (cb_addLayerToMap == null)
				cb_addLayerToMap = JNINativeWrapper.CreateDelegate ((global::_JniMarshal_PP_V) n_AddLayerToMap);
			return cb_addLayerToMap;
		}

		/// <summary>
		/// Java-to-managed entry point for addLayerToMap; only the environment and receiver handles
		/// arrive.
		/// </summary>
		static void n_AddLayerToMap (nint jnienv, nint native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer> (jnienv, native__this, global::Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
			__this.AddLayerToMap ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']/method[@name='addLayerToMap' and count(parameter)=0]"
[Register ("addLayerToMap", "()V", "GetAddLayerToMapHandler")]
		public virtual unsafe void AddLayerToMap ()
		{
			// Signature "()V": no parameters, no return value.
			const string __id = "addLayerToMap.()V";
			try {
				// A null argument pointer is passed because the method takes no arguments, so
				// there is nothing to keep alive in the finally block.
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
			} finally {
			}
		}

		/// <summary>
		/// Cached delegate for the removeFeature callback, built on first request.
		/// </summary>
		static global::System.Delegate? cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
#pragma warning disable 0169
		static global::System.Delegate GetRemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler ()
		{
			if (cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ == null)
				cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ = JNINativeWrapper.CreateDelegate ((global::_JniMarshal_PPL_V) n_RemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_);
			return cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
		}

		/// <summary>
		/// Mirrors the addFeature entry point: it rebuilds the receiver and feature wrappers
		/// without taking ownership, then calls RemoveFeature.
		/// </summary>
		static void n_RemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ (nint jnienv, nint native__this, nint native_feature)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer> (jnienv, native__this, global::Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature> (native_feature, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
			__this.RemoveFeature (feature);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']/method[@name='removeFeature' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.geojson.GeoJsonFeature']]"
[Register ("removeFeature", "(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V", "GetRemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler")]
		public virtual unsafe void RemoveFeature (global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature)
		{
			// Same signature shape as addFeature: one GeoJsonFeature in, void out.
			const string __id = "removeFeature.(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V";
			try {
				var __args = stackalloc JniArgumentValue [1];
				// A null feature becomes a zero handle, which Java sees as null.
				__args [0] = new JniArgumentValue ((feature == null) ? global::System.IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				// Keeps the feature's handle valid for the length of the Java call.
				global::System.GC.KeepAlive (feature);
			}
		}

		/// <summary>
		/// Cached delegate for the parameterless removeLayerFromMap callback.
		/// </summary>
		static global::System.Delegate? cb_removeLayerFromMap;
#pragma warning disable 0169
		static global::System.Delegate GetRemoveLayerFromMapHandler ()
		{
			if (cb_removeLayerFromMap == null)
				cb_removeLayerFromMap = JNINativeWrapper.CreateDelegate ((global::_JniMarshal_PP_V) n_RemoveLayerFromMap);
			return cb_removeLayerFromMap;
		}

		/// <summary>
		/// Java-to-managed entry point for removeLayerFromMap; it resolves the receiver and then
		/// dispatches virtually.
		/// </summary>
		static void n_RemoveLayerFromMap (nint jnienv, nint native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer> (jnienv, native__this, global::Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
			__this.RemoveLayerFromMap ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']/method[@name='removeLayerFromMap' and count(parameter)=0]"
[Register ("removeLayerFromMap", "()V", "GetRemoveLayerFromMapHandler")]
		public virtual unsafe void RemoveLayerFromMap ()
		{
			const string __id = "removeLayerFromMap.()V";
			try {
				// No argument buffer is needed, so null is passed in place of one.
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
			} finally {
			}
		}

		/// <summary>
		/// Cached delegate for update, the callback that java.util.Observer declares and that this
		/// class implements through IObserver.
		/// </summary>
		static global::System.Delegate? cb_update_Ljava_util_Observable_Ljava_lang_Object_;
#pragma warning disable 0169
		static global::System.Delegate GetUpdate_Ljava_util_Observable_Ljava_lang_Object_Handler ()
		{
			if (cb_update_Ljava_util_Observable_Ljava_lang_Object_ == null)
				cb_update_Ljava_util_Observable_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((global::_JniMarshal_PPLL_V) n_Update_Ljava_util_Observable_Ljava_lang_Object_);
			return cb_update_Ljava_util_Observable_Ljava_lang_Object_;
		}

		/// <summary>
		/// Receives the notifying Observable and its payload as two separate handles, in addition
		/// to the environment and receiver.
		/// </summary>
		static void n_Update_Ljava_util_Observable_Ljava_lang_Object_ (nint jnienv, nint native__this, nint native_observable, nint native_data)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer? __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonRenderer> (jnienv, native__this, global::Android.Runtime.JniHandleOwnership.DoNotTransfer)!;
			global::Java.Util.Observable? observable = global::Java.Lang.Object.GetObject<global::Java.Util.Observable> (native_observable, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
			// The payload is wrapped as a plain Java.Lang.Object; a null handle gives null.
			global::Java.Lang.Object? data = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_data, global::Android.Runtime.JniHandleOwnership.DoNotTransfer);
			__this.Update (observable, data);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonRenderer']/method[@name='update' and count(parameter)=2 and parameter[1][@type='java.util.Observable'] and parameter[2][@type='java.lang.Object']]"
[Register ("update", "(Ljava/util/Observable;Ljava/lang/Object;)V", "GetUpdate_Ljava_util_Observable_Ljava_lang_Object_Handler")]
		public virtual unsafe void Update (global::Java.Util.Observable? observable, global::Java.Lang.Object? data)
		{
			// JNI signature: takes an Observable and an Object and returns void.
			const string __id = "update.(Ljava/util/Observable;Ljava/lang/Object;)V";
			try {
				// Two argument slots in Java parameter order: observable first, data second.
				var __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((observable == null) ? global::System.IntPtr.Zero : ((global::Java.Lang.Object) observable).Handle);
				__args [1] = new JniArgumentValue ((data == null) ? global::System.IntPtr.Zero : ((global::Java.Lang.Object) data).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				// Both wrappers are kept alive until the call returns, because each one supplied a
				// handle to the argument buffer.
				global::System.GC.KeepAlive (observable);
				global::System.GC.KeepAlive (data);
			}
		}
	}
}
