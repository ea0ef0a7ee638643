/*
 * Wraps a Java GeoJSON line-string geometry so managed code can create one from LatLng points,
 * optionally with altitudes, and read back its coordinates, altitudes and type string.
 * Constructors copy each managed list into a temporary Java list, create the Java object from
 * those lists and then delete the temporary local references. Getters call the Java getters and
 * convert the results into managed lists or strings. Each n_ callback converts in the other
 * direction for Java callers, so managed overrides of the virtual properties are what Java sees.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Android.Content;
using Android.Runtime;
using Java.Interop;
using Org.Json;
using Object = Java.Lang.Object;

namespace Android.Gms.Maps.Utils.Data.GeoJson {
	[global::Android.Runtime.Register ("com/google/maps/android/data/geojson/GeoJsonLineString", DoNotGenerateAcw=true)]
	public class GeoJsonLineString : global::Android.Gms.Maps.Utils.Data.LineString {

		/// <summary>
		/// JNI class handle shared by all instances; it hides LineString's class_ref so lookups in
		/// this class use the subclass.
		/// </summary>
		internal new static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Points base-class JNI calls at this class's member table.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java line string; transfer says whether this wrapper takes over the
		/// reference.
		/// </summary>
		protected GeoJsonLineString (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		[Register (".ctor", "(Ljava/util/List;)V", "")]
		public unsafe GeoJsonLineString (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>? coordinates) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Ljava/util/List;)V";

			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// Converts the managed list into a new local Java list reference; null input should
			// give IntPtr.Zero, which Java receives as null.
			IntPtr native_coordinates = JavaList<Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (coordinates);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_coordinates);
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				// The temporary list reference is only needed for the constructor call, so it is
				// freed here even if construction threw.
				JNIEnv.DeleteLocalRef (native_coordinates);
				global::System.GC.KeepAlive (coordinates);
			}
		}

		/// <summary>
		/// Same as the coordinates-only constructor, with a second converted list for altitudes in
		/// slot 1.
		/// </summary>
		[Register (".ctor", "(Ljava/util/List;Ljava/util/List;)V", "")]
		public unsafe GeoJsonLineString (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>? coordinates, global::System.Collections.Generic.IList<global::Java.Lang.Double>? altitudes) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Ljava/util/List;Ljava/util/List;)V";

			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			IntPtr native_coordinates = JavaList<Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (coordinates);
			IntPtr native_altitudes = JavaList<Java.Lang.Double>.ToLocalJniHandle (altitudes);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (native_coordinates);
				__args [1] = new JniArgumentValue (native_altitudes);
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				// Both temporary list references are freed after the call, whether or not
				// construction succeeded.
				JNIEnv.DeleteLocalRef (native_coordinates);
				JNIEnv.DeleteLocalRef (native_altitudes);
				global::System.GC.KeepAlive (coordinates);
				global::System.GC.KeepAlive (altitudes);
			}
		}

		/// <summary>
		/// Cached callback delegate for getAltitudes, built lazily by the handler below.
		/// </summary>
		static Delegate? cb_getAltitudes;
#pragma warning disable 0169
		static Delegate GetGetAltitudesHandler ()
		{
			if (cb_getAltitudes is null)
				cb_getAltitudes = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetAltitudes);
			return cb_getAltitudes;
		}

		/// <summary>
		/// Reads the managed Altitudes and returns it to Java as a new local list reference.
		/// </summary>
		static IntPtr n_GetAltitudes (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLineString> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JavaList<Java.Lang.Double>.ToLocalJniHandle (__this.Altitudes);
		}
#pragma warning restore 0169

		/// <summary>
		/// Wraps the Java list returned by getAltitudes; TransferLocalRef makes the wrapper take
		/// over the local reference.
		/// </summary>
		public virtual unsafe global::System.Collections.Generic.IList<global::Java.Lang.Double>? Altitudes {
			[Register ("getAltitudes", "()Ljava/util/List;", "GetGetAltitudesHandler")]
			get {
				const string __id = "getAltitudes.()Ljava/util/List;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JavaList<Java.Lang.Double>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Cached callback delegate for getCoordinates, built lazily by the handler below.
		/// </summary>
		static Delegate? cb_getCoordinates;
#pragma warning disable 0169
		static Delegate GetGetCoordinatesHandler ()
		{
			if (cb_getCoordinates is null)
				cb_getCoordinates = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetCoordinates);
			return cb_getCoordinates;
		}

		/// <summary>
		/// Reads the managed Coordinates and returns it to Java as a new local list reference.
		/// </summary>
		static IntPtr n_GetCoordinates (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLineString> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JavaList<Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (__this.Coordinates);
		}
#pragma warning restore 0169

		/// <summary>
		/// Wraps the Java list returned by getCoordinates in the same way as Altitudes.
		/// </summary>
		public virtual unsafe global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng>? Coordinates {
			[Register ("getCoordinates", "()Ljava/util/List;", "GetGetCoordinatesHandler")]
			get {
				const string __id = "getCoordinates.()Ljava/util/List;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JavaList<Android.Gms.Maps.Model.LatLng>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate? cb_getType;
#pragma warning disable 0169
		static Delegate GetGetTypeHandler ()
		{
			if (cb_getType is null)
				cb_getType = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetType);
			return cb_getType;
		}

		/// <summary>
		/// Converts the managed Type string into a new Java string for the Java caller.
		/// </summary>
		static IntPtr n_GetType (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLineString> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.NewString (__this.Type);
		}
#pragma warning restore 0169

		/// <summary>
		/// GetString copies the Java string and frees its local reference; the null-forgiving
		/// operator assumes Java never returns null here.
		/// </summary>
		public virtual unsafe string Type {
			[Register ("getType", "()Ljava/lang/String;", "GetGetTypeHandler")]
			get {
				const string __id = "getType.()Ljava/lang/String;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
			}
		}

		/// <summary>
		/// Ties the Java class name to this managed type for all JNI lookups above.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonLineString", typeof (GeoJsonLineString));
	}
}
