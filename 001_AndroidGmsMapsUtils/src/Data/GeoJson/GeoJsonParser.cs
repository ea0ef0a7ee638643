/*
 * Wraps a Java GeoJSON parser that is built from one JSON object and then exposes the parsed
 * features and bounding box. It also offers a static call that turns a single geometry JSON object
 * into a geometry. The constructor passes the JSON object's handle to the Java constructor, so all
 * parsing is done by the Java object. The BoundingBox and Features getters read the results
 * through JNI methods looked up in the static _members table. The cached delegates and n_
 * callbacks serve the reverse direction, letting Java reach a managed override of either getter.
 */
using System;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Data.GeoJson;

/// <summary>
/// This class accepts a loaded GeoJSON file (which should be in the form of a JSONObject), and creates a new GeoJson object
/// from the provided file. The only method that should be called is parseGeoJson.
/// </summary>
[global::Android.Runtime.Register("com/google/maps/android/data/geojson/GeoJsonParser", DoNotGenerateAcw = true)]
public partial class GeoJsonParser : global::Java.Lang.Object {

	/// <summary>
	/// Callback delegate for getBoundingBox. GetGetBoundingBoxHandler builds it on the first
	/// request and reuses it after that; cb_getFeatures works the same way.
	/// </summary>
	static Delegate? cb_getBoundingBox;

	static Delegate? cb_getFeatures;

	/// <summary>
	/// JNI class handle from _members. Unlike the other two wrappers, it needs no new modifier,
	/// because the base Java.Lang.Object is the parent here.
	/// </summary>
	internal static nint class_ref {
		get {
			return _members.JniPeerType.PeerReference.Handle;
		}
	}

	[global::System.Diagnostics.DebuggerBrowsableAttribute (global::System.Diagnostics.DebuggerBrowsableState.Never)]
	[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public override global::Java.Interop.JniPeerMembers JniPeerMembers {
		// Returning this class's _members makes member lookups resolve against the parser's Java
		// class instead of java.lang.Object.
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

	/// <summary>
	/// Wraps a Java parser that already exists. transfer decides whether this wrapper takes over
	/// the given reference.
	/// </summary>
	protected GeoJsonParser (nint javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

	// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonParser']/constructor[@name='GeoJsonParser' and count(parameter)=1 and parameter[1][@type='org.json.JSONObject']]"
	[global::Android.Runtime.Register (".ctor", "(Lorg/json/JSONObject;)V", "")]
	public unsafe GeoJsonParser (global::Org.Json.JSONObject? geoJsonFile) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer) {
		// A handle that is already set means the Java side is creating this peer, so no new Java
		// parser is constructed.
		if (Handle != IntPtr.Zero)
			return;

		try {
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			// A null JSON object is passed to the Java constructor as a null reference instead of
			// failing here.
			__args [0] = new JniArgumentValue ((geoJsonFile == null) ? IntPtr.Zero : ((global::Java.Lang.Object) geoJsonFile).Handle);
			// Creation is split into StartCreateInstance and FinishCreateInstance, with SetHandle
			// in between, so this wrapper holds the new object's handle before the second call
			// gets this.
			var __r = _members.InstanceMethods.StartCreateInstance ("(Lorg/json/JSONObject;)V", ((object) this).GetType (), __args);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("(Lorg/json/JSONObject;)V", this, __args);
		} finally {
			// The JSON wrapper must stay alive until the Java constructor returns, because only
			// its raw handle was passed.
			global::System.GC.KeepAlive (geoJsonFile);
		}
	}

	static Delegate GetGetBoundingBoxHandler ()
	{
		if (cb_getBoundingBox is null)
			cb_getBoundingBox = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetBoundingBox);
		return cb_getBoundingBox;
	}

	/// <summary>
	/// Java calls this when getBoundingBox is overridden in managed code. The wrapper is looked up
	/// without taking over native__this, and the managed bounds are returned as a local JNI
	/// reference.
	/// </summary>
	static IntPtr n_GetBoundingBox (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonParser __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonParser> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		return global::Android.Runtime.JNIEnv.ToLocalJniHandle (__this.BoundingBox);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonParser']/method[@name='getBoundingBox' and count(parameter)=0]"
	public virtual unsafe global::Android.Gms.Maps.Model.LatLngBounds? BoundingBox {
		[global::Android.Runtime.Register ("getBoundingBox", "()Lcom/google/android/gms/maps/model/LatLngBounds;", "GetGetBoundingBoxHandler")]
		get {
			const string __id = "getBoundingBox.()Lcom/google/android/gms/maps/model/LatLngBounds;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				// No-argument virtual call, so a subclass's override of getBoundingBox is the one
				// that runs.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// Wraps the returned LatLngBounds reference and takes ownership of the local
				// reference.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLngBounds> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	static Delegate GetGetFeaturesHandler ()
	{
		if (cb_getFeatures is null)
			cb_getFeatures = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetFeatures);
		return cb_getFeatures;
	}

	static IntPtr n_GetFeatures (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonParser __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonParser> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		// Converts the managed feature list into a local reference to a Java list for the Java
		// caller.
		return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature>.ToLocalJniHandle (__this.Features);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonParser']/method[@name='getFeatures' and count(parameter)=0]"
	public virtual unsafe global::System.Collections.Generic.IList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature>? Features {
		[global::Android.Runtime.Register ("getFeatures", "()Ljava/util/ArrayList;", "GetGetFeaturesHandler")]
		get {
			// The JNI id declares an ArrayList return, and the lookup only succeeds with this
			// exact signature, even though the property type is IList.
			const string __id = "getFeatures.()Ljava/util/ArrayList;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// The list wrapper takes ownership of the returned local reference.
				return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonParser']/method[@name='parseGeometry' and count(parameter)=1 and parameter[1][@type='org.json.JSONObject']]"
	[global::Android.Runtime.Register ("parseGeometry", "(Lorg/json/JSONObject;)Lcom/google/maps/android/data/Geometry;", "")]
	public static unsafe global::Android.Gms.Maps.Utils.Data.IGeometry? ParseGeometry (global::Org.Json.JSONObject? geoJsonGeometry)
	{
		try {
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			__args [0] = new JniArgumentValue ((geoJsonGeometry == null) ? IntPtr.Zero : ((global::Java.Lang.Object) geoJsonGeometry).Handle);
			// Static call with no instance, dispatched on the parser's Java class through
			// _members.StaticMethods.
			var __rm = _members.StaticMethods.InvokeObjectMethod ("parseGeometry.(Lorg/json/JSONObject;)Lcom/google/maps/android/data/Geometry;", __args);
			// The Java result is wrapped through the IGeometry interface, so whatever concrete
			// geometry class Java returns can be handled through one type.
			return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.IGeometry> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		} finally {
			// Keeps the JSON wrapper reachable until the static Java call has returned.
			global::System.GC.KeepAlive (geoJsonGeometry);
		}
	}

	/// <summary>
	/// Binds the wrapper to the parser's Java class name and managed type. Every constructor,
	/// getter and static call here looks up its JNI member through it.
	/// </summary>
	static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonParser", typeof (GeoJsonParser));
}
