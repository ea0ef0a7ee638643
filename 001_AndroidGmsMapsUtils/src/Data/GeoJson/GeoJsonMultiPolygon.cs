/*
 * Wraps a Java GeoJSON multi-polygon object so that managed code can build one from a list of
 * polygons and read back its polygons and its type string. All Java access goes through the static
 * _members table, which binds this wrapper to its Java class. The constructor creates the Java
 * object and attaches its handle to this wrapper. Each property getter then calls the matching
 * Java method by its JNI signature. In the other direction, the cached delegates send Java calls
 * on managed overrides into the static n_ callbacks, which turn the managed result back into a JNI
 * reference.
 */
using System;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Data.GeoJson;

/// <summary>
/// This class represents a GeoJSON MultiPolygon object. It extends the Geometry class.
/// The GeoJsonMultiPolygon is constructed using a an ArrayList of GeoJSONPolygon objects.
/// Based on section 5.3 from  http://geojson.org/geojson-spec.html.
/// </summary>
/// <remarks>
/// [Documentation](https://developers.google.com/android/reference/com/google/maps/android/data/geojson/GeoJsonMultiPolygon)
/// </remarks>
[global::Android.Runtime.Register("com/google/maps/android/data/geojson/GeoJsonMultiPolygon", DoNotGenerateAcw = true)]
public partial class GeoJsonMultiPolygon : global::Android.Gms.Maps.Utils.Data.GeoJson.MultiGeometry {

	/// <summary>
	/// Delegate for the getPolygons callback. It stays null until GetGetPolygonsHandler first
	/// builds it, and is reused after that; cb_getType is cached the same way for getType.
	/// </summary>
	static Delegate? cb_getPolygons;

	static Delegate? cb_getType;

	/// <summary>
	/// JNI handle of the Java class, read from _members. The new modifier hides the base class's
	/// class_ref, so this class reports its own Java class.
	/// </summary>
	internal new static nint class_ref {
		get {
			return _members.JniPeerType.PeerReference.Handle;
		}
	}

	[global::System.Diagnostics.DebuggerBrowsableAttribute (global::System.Diagnostics.DebuggerBrowsableState.Never)]
	[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public override global::Java.Interop.JniPeerMembers JniPeerMembers {
		// Returning this class's _members makes member lookups resolve against this Java class
		// rather than the parent's.
		get { return _members; }
	}

	[global::System.Diagnostics.DebuggerBrowsableAttribute (global::System.Diagnostics.DebuggerBrowsableState.Never)]
	[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Advanced)]
	protected override nint ThresholdClass {
		get { return _members.JniPeerType.PeerReference.Handle; }
	}

	[global::System.Diagnostics.DebuggerBrowsableAttribute (global::System.Diagnostics.DebuggerBrowsableState.Never)]
	[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Advanced)]
	protected override global::System.Type ThresholdType {
		get { return _members.ManagedPeerType; }
	}

	protected GeoJsonMultiPolygon (nint javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

	// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonMultiPolygon']/constructor[@name='GeoJsonMultiPolygon' and count(parameter)=1 and parameter[1][@type='java.util.List&lt;com.google.maps.android.data.geojson.GeoJsonPolygon&gt;']]"
	[global::Android.Runtime.Register (".ctor", "(Ljava/util/List;)V", "")]
	public unsafe GeoJsonMultiPolygon (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon>? geoJsonPolygons) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer) {
		// Handle is already set when the object is being created from the Java side, and then no
		// second Java instance may be made.
		if (Handle != IntPtr.Zero)
			return;

		// Local JNI reference to a Java list copy of the argument. It is owned here and freed in
		// the finally block, whether or not construction succeeds.
		global::System.IntPtr native_geoJsonPolygons = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon>.ToLocalJniHandle (geoJsonPolygons);
		try {
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			__args [0] = new JniArgumentValue (native_geoJsonPolygons);
			// SetHandle must run between these two calls, because FinishCreateInstance is given
			// this wrapper and works with the handle it now holds.
			var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/util/List;)V", ((object) this).GetType (), __args);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("(Ljava/util/List;)V", this, __args);
		} finally {
			JNIEnv.DeleteLocalRef (native_geoJsonPolygons);
			// Only the list's JNI reference went to Java, so the managed list is kept reachable
			// until the constructor has returned.
			GC.KeepAlive (geoJsonPolygons);
		}
	}

	static Delegate GetGetPolygonsHandler ()
	{
		if (cb_getPolygons is null)
			cb_getPolygons = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetPolygons);
		return cb_getPolygons;
	}

	/// <summary>
	/// Java calls this when getPolygons runs on an instance with a managed override. DoNotTransfer
	/// leaves native__this with JNI, and the Polygons result is returned as a new local Java list
	/// reference.
	/// </summary>
	static IntPtr n_GetPolygons (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonMultiPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonMultiPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon>.ToLocalJniHandle (__this.Polygons);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonMultiPolygon']/method[@name='getPolygons' and count(parameter)=0]"
	public virtual unsafe global::System.Collections.Generic.IList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon>? Polygons {
		[global::Android.Runtime.Register ("getPolygons", "()Ljava/util/List;", "GetGetPolygonsHandler")]
		get {
			const string __id = "getPolygons.()Ljava/util/List;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// TransferLocalRef gives the list wrapper ownership of the local reference that
				// the Java call returned.
				return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	static Delegate GetGetTypeHandler ()
	{
		if (cb_getType is null)
			cb_getType = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetType);
		return cb_getType;
	}

	static IntPtr n_GetType (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonMultiPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonMultiPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		// NewString copies the managed string into a new Java string and returns its local
		// reference to the Java caller.
		return JNIEnv.NewString (__this.Type);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonMultiPolygon']/method[@name='getType' and count(parameter)=0]"
	public virtual unsafe string? Type {
		[global::Android.Runtime.Register ("getType", "()Ljava/lang/String;", "GetGetTypeHandler")]
		get {
			const string __id = "getType.()Ljava/lang/String;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// GetString copies the Java string into a managed string. With TransferLocalRef it
				// also takes over the returned local reference.
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	/// <summary>
	/// Binds the wrapper to its Java class name and managed type. The class handle, the constructor
	/// and both getters all look up their JNI members through it.
	/// </summary>
	static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonMultiPolygon", typeof (GeoJsonMultiPolygon));
}
