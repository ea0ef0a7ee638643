/*
 * Wraps a Java GeoJSON polygon object so managed code can read its coordinate rings and type
 * strings, and so Java can call back into managed overrides of those getters. Each property getter
 * invokes the matching Java method through the shared _members table, then converts the returned
 * local reference into a managed list or string. Each getter also has a static handler that builds
 * its delegate once, and an n_ callback that finds the managed peer for the Java this pointer and
 * turns the managed property value back into a JNI handle. The public constructor creates a new
 * Java instance from a nested list of rings, while the protected constructor wraps an existing
 * reference.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Data.GeoJson {

	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPolygon']"
	[global::Android.Runtime.Register ("com/google/maps/android/data/geojson/GeoJsonPolygon", DoNotGenerateAcw=true)]
	public class GeoJsonPolygon : global::Java.Lang.Object, IDataPolygon, IGeometry {
		/// <summary>
		/// Holds the JNI class lookup for the Java type; every property, the public constructor,
		/// class_ref, ThresholdClass and ThresholdType all read from this one static instance.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonPolygon", typeof (GeoJsonPolygon));

		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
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
		/// Wraps an already existing Java object; transfer tells the base class whether this
		/// wrapper takes over the reference passed in or leaves it with the caller.
		/// </summary>
		protected GeoJsonPolygon (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		static global::System.Delegate cb_getCoordinates;
#pragma warning disable 0169
		/// <summary>
		/// Creates the delegate on the first call and stores it in cb_getCoordinates, so later
		/// lookups reuse one instance; the method name matches the third argument of the Register
		/// attribute on the getter.
		/// </summary>
		static Delegate GetGetCoordinatesHandler ()
		{
			if (cb_getCoordinates == null)
				cb_getCoordinates = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetCoordinates);
			return cb_getCoordinates;
		}

		/// <summary>
		/// Called from Java with the Java this pointer, which DoNotTransfer leaves owned by the
		/// caller; the managed Coordinates value, possibly from an override, becomes a new local
		/// handle returned to Java.
		/// </summary>
		static IntPtr n_GetCoordinates (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return global::Android.Runtime.JavaList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>.ToLocalJniHandle (__this.Coordinates);
		}
#pragma warning restore 0169

		public virtual unsafe IList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>? Coordinates {
			[Register ("getCoordinates", "()Ljava/util/List;", "GetGetCoordinatesHandler")]
			get {
				// TransferLocalRef hands the local reference returned by getCoordinates to the
				// list wrapper, so no separate delete is needed here.
				return global::Android.Runtime.JavaList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>.FromJniHandle (_members.InstanceMethods.InvokeVirtualObjectMethod ("getCoordinates.()Ljava/util/List;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static global::System.Delegate cb_getGeometryType;
#pragma warning disable 0169
		static Delegate GetGetGeometryTypeHandler ()
		{
			if (cb_getGeometryType == null)
				cb_getGeometryType = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetGeometryType);
			return cb_getGeometryType;
		}

		static IntPtr n_GetGeometryType (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// NewString builds a Java string from the managed value for the Java caller to
			// receive.
			return JNIEnv.NewString (__this.GeometryType);
		}
#pragma warning restore 0169

		public virtual unsafe string? GeometryType {
			[Register ("getGeometryType", "()Ljava/lang/String;", "GetGetGeometryTypeHandler")]
			get {
				// GetString copies the Java string into a managed one and, with TransferLocalRef,
				// releases the local reference afterwards.
				return JNIEnv.GetString (_members.InstanceMethods.InvokeVirtualObjectMethod ("getGeometryType.()Ljava/lang/String;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static global::System.Delegate cb_getInnerBoundaryCoordinates;
#pragma warning disable 0169
		static Delegate GetGetInnerBoundaryCoordinatesHandler ()
		{
			if (cb_getInnerBoundaryCoordinates == null)
				cb_getInnerBoundaryCoordinates = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetInnerBoundaryCoordinates);
			return cb_getInnerBoundaryCoordinates;
		}

		static IntPtr n_GetInnerBoundaryCoordinates (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return global::Android.Runtime.JavaList<System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>.ToLocalJniHandle (__this.InnerBoundaryCoordinates);
		}
#pragma warning restore 0169

		public virtual unsafe IList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>? InnerBoundaryCoordinates {
			// The JNI signature names ArrayList rather than List, and the string passed to
			// InvokeVirtualObjectMethod below must match it exactly for the method lookup to
			// succeed.
			[Register ("getInnerBoundaryCoordinates", "()Ljava/util/ArrayList;", "GetGetInnerBoundaryCoordinatesHandler")]
			get {
				return global::Android.Runtime.JavaList<System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>.FromJniHandle (_members.InstanceMethods.InvokeVirtualObjectMethod ("getInnerBoundaryCoordinates.()Ljava/util/ArrayList;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static global::System.Delegate cb_getOuterBoundaryCoordinates;
#pragma warning disable 0169
		static Delegate GetGetOuterBoundaryCoordinatesHandler ()
		{
			if (cb_getOuterBoundaryCoordinates == null)
				cb_getOuterBoundaryCoordinates = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetOuterBoundaryCoordinates);
			return cb_getOuterBoundaryCoordinates;
		}

		static IntPtr n_GetOuterBoundaryCoordinates (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// The outer ring is one flat list of LatLng, so it converts with JavaList<LatLng>
			// instead of the nested list type used for Coordinates and the inner rings.
			return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (__this.OuterBoundaryCoordinates);
		}
#pragma warning restore 0169

		/// <summary>
		/// Outer and inner boundaries are separate Java calls; Coordinates returns the rings
		/// together as a list of lists.
		/// </summary>
		public virtual unsafe IList<global::Android.Gms.Maps.Model.LatLng>? OuterBoundaryCoordinates {
			[Register ("getOuterBoundaryCoordinates", "()Ljava/util/ArrayList;", "GetGetOuterBoundaryCoordinatesHandler")]
			get {
				return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.FromJniHandle (_members.InstanceMethods.InvokeVirtualObjectMethod ("getOuterBoundaryCoordinates.()Ljava/util/ArrayList;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static global::System.Delegate cb_getType;
#pragma warning disable 0169
		static Delegate GetGetTypeHandler ()
		{
			if (cb_getType == null)
				cb_getType = JNINativeWrapper.CreateDelegate ((Func<IntPtr, IntPtr, IntPtr>) n_GetType);
			return cb_getType;
		}

		static IntPtr n_GetType (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygon> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Same pattern as n_GetGeometryType, but reads the managed Type property, which calls
			// getType rather than getGeometryType.
			return JNIEnv.NewString (__this.Type);
		}
#pragma warning restore 0169

		public virtual unsafe string? Type {
			[Register ("getType", "()Ljava/lang/String;", "GetGetTypeHandler")]
			get {
				return JNIEnv.GetString (_members.InstanceMethods.InvokeVirtualObjectMethod ("getType.()Ljava/lang/String;", this, null).Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.data.geojson']/class[@name='GeoJsonPolygon']/constructor[@name='GeoJsonPolygon' and count(parameter)=1 and parameter[1][@type='java.util.List&lt;java.util.List&lt;com.google.android.gms.maps.model.LatLng&gt;&gt;']]"
		[Register (".ctor", "(Ljava/util/List;)V", "")]
		public unsafe GeoJsonPolygon (global::System.Collections.Generic.IList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>> coordinates) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A non-zero Handle means a Java peer is already attached to this wrapper, so creating
			// a second Java object is skipped.
			if (Handle != IntPtr.Zero)
				return;

			// Converts the managed nested list into a Java list local reference; the finally block
			// deletes it whether or not creation succeeds.
			IntPtr native_coordinates = global::Android.Runtime.JavaList<global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>>.ToLocalJniHandle (coordinates);
			try {
				// One argument slot on the stack holds the list reference; stackalloc needs the
				// unsafe context declared on the constructor.
				var __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_coordinates);
				// Passing this.GetType() lets a managed subclass be created with its own Java
				// type; SetHandle binds the new reference to this wrapper before
				// FinishCreateInstance completes construction with the same signature and
				// arguments.
				var __r = _members.InstanceMethods.StartCreateInstance ("(Ljava/util/List;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Ljava/util/List;)V", this, __args);
			} finally {
			global::Android.Runtime.JNIEnv.DeleteLocalRef (native_coordinates);
				// Keeps coordinates reachable until after the Java constructor call, so the
				// managed list is not collected while its converted handle is still in use.
				GC.KeepAlive (coordinates);
			}
		}
	}
}
