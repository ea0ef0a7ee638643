/*
 * Wraps a Java GeoJSON point so that managed code can create one from a latitude/longitude pair,
 * with or without an altitude, and read back its coordinates, altitude and type string. Both
 * constructors follow the same steps. They pass the arguments' JNI handles, start creating the
 * Java object, attach its handle to this wrapper, finish creation, and keep the managed arguments
 * alive until Java has returned. The getters call the Java methods through the static _members
 * table. Three cached delegates with their n_ callbacks let Java reach managed overrides of the
 * same getters.
 */
using System;
using Android.Gms.Maps.Model;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Data.GeoJson;

/// <summary>
/// This class represents a GeoJSON Point object. It extends the Geometry class.
/// It can also store an additional third (altitude) coordinate.
/// A GeoJsonPoint is constructed using a LatLng coordinate.
/// Based on section 2.1.2 from http://geojson.org/geojson-spec.html.
/// </summary>
/// <remarks>
/// [Documentation](https://developers.google.com/android/reference/com/google/maps/android/data/geojson/GeoJsonPoint)
/// </remarks>
[global::Android.Runtime.Register("com/google/maps/android/data/geojson/GeoJsonPoint", DoNotGenerateAcw = true)]
public partial class GeoJsonPoint : global::Android.Gms.Maps.Utils.Data.GeoJson.Point {

	/// <summary>
	/// Lazily built callback delegate for getAltitude. cb_getCoordinates and cb_getType are cached
	/// the same way for their getters.
	/// </summary>
	static Delegate? cb_getAltitude;

	static Delegate? cb_getCoordinates;

	static Delegate? cb_getType;

	/// <summary>
	/// The new modifier hides the class_ref of the Point base class, so this class reports the
	/// GeoJsonPoint Java class taken from _members.
	/// </summary>
	internal new static nint class_ref {
		get {
			return _members.JniPeerType.PeerReference.Handle;
		}
	}

	[global::System.Diagnostics.DebuggerBrowsableAttribute (global::System.Diagnostics.DebuggerBrowsableState.Never)]
	[global::System.ComponentModel.EditorBrowsableAttribute (global::System.ComponentModel.EditorBrowsableState.Advanced)]
	public override global::Java.Interop.JniPeerMembers JniPeerMembers {
		// Returning this class's _members makes member lookups resolve against GeoJsonPoint's Java
		// class, not its parent's.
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
	/// Wraps an existing Java point. transfer decides whether this wrapper takes over the given
	/// reference or leaves it with the caller.
	/// </summary>
	protected GeoJsonPoint (nint javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

	// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPoint']/constructor[@name='GeoJsonPoint' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.LatLng']]"
	[global::Android.Runtime.Register (".ctor", "(Lcom/google/android/gms/maps/model/LatLng;)V", "")]
	public unsafe GeoJsonPoint (global::Android.Gms.Maps.Model.LatLng coordinates) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer) {
		// A handle that is already set means Java is creating this peer, so no second Java point
		// is constructed.
		if (Handle != IntPtr.Zero)
			return;

		try {
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			// Although the parameter is not marked nullable, a null LatLng is passed to Java as a
			// null reference.
			__args [0] = new JniArgumentValue ((coordinates == null) ? IntPtr.Zero : ((global::Java.Lang.Object) coordinates).Handle);
			var __r = _members.InstanceMethods.StartCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;)V", ((object) this).GetType (), __args);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			// SetHandle has to run between the two creation calls, because FinishCreateInstance is
			// given this wrapper.
			_members.InstanceMethods.FinishCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;)V", this, __args);
		} finally {
			global::System.GC.KeepAlive (coordinates);
		}
	}

	/// <summary>
	/// Two-argument constructor. altitude is a boxed Java Double, so a null value can be passed,
	/// and it reaches Java as a null reference.
	/// </summary>
	[global::Android.Runtime.Register (".ctor", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/lang/Double;)V", "")]
	public unsafe GeoJsonPoint (global::Android.Gms.Maps.Model.LatLng coordinates, global::Java.Lang.Double altitude) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer) {
		if (Handle != IntPtr.Zero)
			return;

		try {
			JniArgumentValue* __args = stackalloc JniArgumentValue [2];
			__args [0] = new JniArgumentValue ((coordinates == null) ? IntPtr.Zero : ((global::Java.Lang.Object) coordinates).Handle);
			__args [1] = new JniArgumentValue ((altitude == null) ? IntPtr.Zero : ((global::Java.Lang.Object) altitude).Handle);
			// The signature string must match the Java constructor exactly, and it must be the
			// same in both creation calls.
			var __r = _members.InstanceMethods.StartCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;Ljava/lang/Double;)V", ((object) this).GetType (), __args);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("(Lcom/google/android/gms/maps/model/LatLng;Ljava/lang/Double;)V", this, __args);
		} finally {
			// Both arguments went to Java only as raw handles, so each is kept reachable until the
			// Java constructor returns.
			GC.KeepAlive (coordinates);
			GC.KeepAlive (altitude);
		}
	}

	static Delegate GetGetAltitudeHandler ()
	{
		if (cb_getAltitude is null)
			cb_getAltitude = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetAltitude);
		return cb_getAltitude;
	}

	/// <summary>
	/// Java calls this when getAltitude has a managed override. The wrapper is looked up without
	/// taking over native__this, and the managed Double is returned as a local JNI reference.
	/// </summary>
	static IntPtr n_GetAltitude (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		return global::Android.Runtime.JNIEnv.ToLocalJniHandle (__this.Altitude);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPoint']/method[@name='getAltitude' and count(parameter)=0]"
	public virtual unsafe global::Java.Lang.Double? Altitude {
		// The getter's result type is a nullable boxed Double, so a point with no altitude can
		// come back as null, not as a number.
		[global::Android.Runtime.Register ("getAltitude", "()Ljava/lang/Double;", "GetGetAltitudeHandler")]
		get {
			const string __id = "getAltitude.()Ljava/lang/Double;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// Wraps the returned Double and takes ownership of the local reference.
				return global::Java.Lang.Object.GetObject<global::Java.Lang.Double> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	static Delegate GetGetCoordinatesHandler ()
	{
		if (cb_getCoordinates is null)
			cb_getCoordinates = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetCoordinates);
		return cb_getCoordinates;
	}

	/// <summary>
	/// Callback for a managed override of getCoordinates. It returns the managed LatLng to Java as
	/// a local reference.
	/// </summary>
	static IntPtr n_GetCoordinates (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		return global::Android.Runtime.JNIEnv.ToLocalJniHandle (__this.Coordinates);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPoint']/method[@name='getCoordinates' and count(parameter)=0]"
	public virtual unsafe global::Android.Gms.Maps.Model.LatLng? Coordinates {
		// The getter reads the coordinates from the Java object on each access through a virtual
		// call, so a subclass override is honoured.
		[global::Android.Runtime.Register ("getCoordinates", "()Lcom/google/android/gms/maps/model/LatLng;", "GetGetCoordinatesHandler")]
		get {
			const string __id = "getCoordinates.()Lcom/google/android/gms/maps/model/LatLng;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// The LatLng wrapper takes ownership of the returned local reference.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLng> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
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

	/// <summary>
	/// Callback for a managed override of getType. NewString copies the managed string into a new
	/// Java string for the caller.
	/// </summary>
	static IntPtr n_GetType (IntPtr jnienv, IntPtr native__this)
	{
		global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPoint> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
		return JNIEnv.NewString (__this.Type);
	}

	// Metadata.xml XPath virtual method registration: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPoint']/method[@name='getType' and count(parameter)=0]"
	public virtual unsafe string? Type {
		[global::Android.Runtime.Register ("getType", "()Ljava/lang/String;", "GetGetTypeHandler")]
		get {
			const string __id = "getType.()Ljava/lang/String;";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [0];
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
				// GetString copies the Java string into managed memory and, with TransferLocalRef,
				// takes over the local reference.
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
			}
		}
	}

	/// <summary>
	/// Binds the wrapper to the GeoJsonPoint Java class name and managed type. Every constructor,
	/// getter and class handle here looks up its JNI member through it.
	/// </summary>
	static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonPoint", typeof (GeoJsonPoint));
}
