/*
 * Exposes two Java utility classes from the com.google.maps.android package, PolyUtil and
 * SphericalUtil, to C# as static methods that forward every call over JNI. Each method follows the
 * same path. It turns managed arguments into JNI values: LatLng wrappers become their Java
 * handles, lists become local Java list references, and strings become Java strings. It packs
 * these into a stack-allocated argument array, invokes the Java static method through the class's
 * shared JniPeerMembers by a name-plus-signature key, and converts the Java result back. Any local
 * reference a method creates is released in a finally block, and every managed wrapper whose
 * handle was passed is kept alive with GC.KeepAlive until the call returns. The two classes share
 * no state; each owns one static member table bound to its own Java class.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils {
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']"
	[global::Android.Runtime.Register ("com/google/maps/android/PolyUtil", DoNotGenerateAcw=true)]
	public class PolyUtil : global::Java.Lang.Object {
		/// <summary>
		/// One table per class, bound to this JNI class name. Every static method below resolves
		/// its Java target through StaticMethods on this object, so this string must match the Java
		/// class path exactly for any of them to be found.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/PolyUtil", typeof (PolyUtil));

		/// <summary>
		/// Raw JNI handle of the Java class, read from the shared member table, for code in this
		/// assembly that needs the class reference directly rather than going through the static
		/// method helpers.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Hands the Java.Lang.Object base the same class-wide member table the static methods use.
		/// It is hidden from debugger and editor listings because callers have no reason to touch
		/// it.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Together with ThresholdType below, this tells the Java.Lang.Object base which Java class
		/// and which managed type this wrapper stands for. Both values come from _members, so the
		/// class handle and the type cannot disagree.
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
		/// This is the only constructor, and it is protected. A wrapper is built around an existing
		/// Java reference, and transfer states who owns that reference afterwards. No Java object
		/// is ever created from here; the class is used through its static methods.
		/// </summary>
		protected PolyUtil (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath field reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/field[@name='DEFAULT_TOLERANCE']"
		[Register ("DEFAULT_TOLERANCE")]
		public const double DefaultTolerance = (double) 0.1;

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='containsLocation' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean']]"
		[Register ("containsLocation", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z", "")]
		public unsafe static bool ContainsLocation (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polygon, bool geodesic)
		{
			// The key is the Java method name, a dot, then the JNI descriptor. Here (LatLng, List,
			// Z)Z reads as a LatLng object, a java.util.List and a boolean, returning a boolean.
			// It must match the Java overload exactly, since the two containsLocation overloads
			// are told apart only by this descriptor.
			const string __id = "containsLocation.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z";
			// The managed list becomes a local JNI reference to a Java list before the try. The
			// finally therefore only runs once there is a reference to release; if this conversion
			// throws, nothing is left to clean up.
			IntPtr native_polygon = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polygon);
			try {
				// Three slots, one per Java parameter, in descriptor order. stackalloc places them
				// on this frame, and the invocation finishes before the method returns, so the
				// pointer never outlives the array.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// A null point is sent as IntPtr.Zero, which JNI hands to Java as null. Otherwise
				// the wrapper's handle is passed, and only that raw handle reaches Java.
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polygon);
				__args [2] = new JniArgumentValue (geodesic);
				// Blocks until the Java static method returns. The boolean comes back by value, so
				// there is no result reference to free.
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				// Local references occupy a limited per-thread table until the native frame ends.
				// Deleting the list reference here, even when the call throws, stops repeated
				// calls from a long-running managed loop from filling that table.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polygon);
				// Only raw handles went to Java, so without these lines the collector could
				// finalize point or polygon mid-call and release the Java object underneath it.
				// KeepAlive keeps both reachable up to this point.
				GC.KeepAlive (point);
				GC.KeepAlive (polygon);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='containsLocation' and count(parameter)=4 and parameter[1][@type='double'] and parameter[2][@type='double'] and parameter[3][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[4][@type='boolean']]"
		[Register ("containsLocation", "(DDLjava/util/List;Z)Z", "")]
		public unsafe static bool ContainsLocation (double latitude, double longitude, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polygon, bool geodesic)
		{
			// Second containsLocation overload. Its descriptor (DDLjava/util/List;Z)Z takes the
			// point as two doubles, latitude then longitude, so no LatLng wrapper is involved. For
			// example, latitude 10.5 and longitude -3.25 go unchanged into slots 0 and 1.
			const string __id = "containsLocation.(DDLjava/util/List;Z)Z";
			IntPtr native_polygon = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polygon);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				// Doubles are copied into the argument slots by value, so unlike the LatLng
				// overload only the list has to be kept alive in the finally.
				__args [0] = new JniArgumentValue (latitude);
				__args [1] = new JniArgumentValue (longitude);
				__args [2] = new JniArgumentValue (native_polygon);
				__args [3] = new JniArgumentValue (geodesic);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polygon);
				GC.KeepAlive (polygon);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='decode' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("decode", "(Ljava/lang/String;)Ljava/util/List;", "")]
		public unsafe static global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> Decode (string encodedPath)
		{
			// The descriptor (Ljava/lang/String;)Ljava/util/List; takes one Java string and
			// returns a Java list, which is turned into a managed IList of LatLng below.
			const string __id = "decode.(Ljava/lang/String;)Ljava/util/List;";
			// Creates a Java string as a local reference that this method owns. The finally frees
			// it whatever the call does.
			IntPtr native_encodedPath = global::Android.Runtime.JNIEnv.NewString (encodedPath);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_encodedPath);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// TransferLocalRef hands the returned local reference to the new list wrapper, so
				// this method must not delete it. No KeepAlive is needed because the only managed
				// argument was a string whose text already went into a new Java string.
				return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_encodedPath);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='distanceToLine' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='com.google.android.gms.maps.model.LatLng'] and parameter[3][@type='com.google.android.gms.maps.model.LatLng']]"
		[Register ("distanceToLine", "(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D", "")]
		public unsafe static double DistanceToLine (global::Android.Gms.Maps.Model.LatLng p, global::Android.Gms.Maps.Model.LatLng start, global::Android.Gms.Maps.Model.LatLng end)
		{
			// Takes three LatLng objects and returns a double (the trailing D). No list is
			// involved, so there is no local reference to delete, and the try exists only so the
			// KeepAlive calls run.
			const string __id = "distanceToLine.(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// Each null argument becomes a Java null. The handles are placed in parameter
				// order p, start, end, matching the descriptor.
				__args [0] = new JniArgumentValue (((object) p) == null ? IntPtr.Zero : ((global::Java.Lang.Object) p).Handle);
				__args [1] = new JniArgumentValue (((object) start) == null ? IntPtr.Zero : ((global::Java.Lang.Object) start).Handle);
				__args [2] = new JniArgumentValue (((object) end) == null ? IntPtr.Zero : ((global::Java.Lang.Object) end).Handle);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				GC.KeepAlive (p);
				GC.KeepAlive (start);
				GC.KeepAlive (end);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='encode' and count(parameter)=1 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>']]"
		[Register ("encode", "(Ljava/util/List;)Ljava/lang/String;", "")]
		public unsafe static string Encode (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> path)
		{
			// The descriptor (Ljava/util/List;)Ljava/lang/String; takes a list of LatLng and
			// returns a Java string. It is the opposite shape to Decode above.
			const string __id = "encode.(Ljava/util/List;)Ljava/lang/String;";
			IntPtr native_path = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (path);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_path);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// GetString with TransferLocalRef converts the Java string to a managed string and
				// takes over the returned reference. So only the input list reference is deleted
				// in the finally.
				return global::Android.Runtime.JNIEnv.GetString (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_path);
				GC.KeepAlive (path);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='isClosedPolygon' and count(parameter)=1 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>']]"
		[Register ("isClosedPolygon", "(Ljava/util/List;)Z", "")]
		public unsafe static bool IsClosedPolygon (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> poly)
		{
			// One list in, a boolean out, with descriptor (Ljava/util/List;)Z. It follows the same
			// convert, invoke, release and keep-alive steps as the list-taking methods above.
			const string __id = "isClosedPolygon.(Ljava/util/List;)Z";
			IntPtr native_poly = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (poly);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_poly);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_poly);
				GC.KeepAlive (poly);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='isLocationOnEdge' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean']]"
		[Register ("isLocationOnEdge", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z", "")]
		public unsafe static bool IsLocationOnEdge (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polygon, bool geodesic)
		{
			// Three-argument isLocationOnEdge; the overload below adds a double tolerance, giving
			// the descriptor ending ZD. This one sends no tolerance, so any tolerance in effect is
			// chosen on the Java side, not here.
			const string __id = "isLocationOnEdge.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z";
			IntPtr native_polygon = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polygon);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polygon);
				__args [2] = new JniArgumentValue (geodesic);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polygon);
				GC.KeepAlive (point);
				GC.KeepAlive (polygon);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='isLocationOnEdge' and count(parameter)=4 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean'] and parameter[4][@type='double']]"
		[Register ("isLocationOnEdge", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)Z", "")]
		public unsafe static bool IsLocationOnEdge (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polygon, bool geodesic, double tolerance)
		{
			// The descriptor maps in order to the four slots filled below: point, list, boolean
			// geodesic, double tolerance. Passing DefaultTolerance as tolerance supplies the 0.1
			// constant declared above explicitly.
			const string __id = "isLocationOnEdge.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)Z";
			IntPtr native_polygon = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polygon);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polygon);
				__args [2] = new JniArgumentValue (geodesic);
				// The tolerance is sent as a raw double. The managed side does no range check, so
				// a negative or NaN value reaches Java as given.
				__args [3] = new JniArgumentValue (tolerance);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polygon);
				GC.KeepAlive (point);
				GC.KeepAlive (polygon);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='isLocationOnPath' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean']]"
		[Register ("isLocationOnPath", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z", "")]
		public unsafe static bool IsLocationOnPath (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polyline, bool geodesic)
		{
			// Same JNI shape as the three-argument isLocationOnEdge, (LatLng, List, Z)Z, so only
			// the method name in the key tells the two apart.
			const string __id = "isLocationOnPath.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)Z";
			IntPtr native_polyline = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polyline);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polyline);
				__args [2] = new JniArgumentValue (geodesic);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polyline);
				GC.KeepAlive (point);
				GC.KeepAlive (polyline);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='isLocationOnPath' and count(parameter)=4 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean'] and parameter[4][@type='double']]"
		[Register ("isLocationOnPath", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)Z", "")]
		public unsafe static bool IsLocationOnPath (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polyline, bool geodesic, double tolerance)
		{
			// Tolerance overload of isLocationOnPath, with a descriptor ending ZD)Z. The slots
			// below must stay in the order point, polyline, geodesic, tolerance to match that
			// descriptor.
			const string __id = "isLocationOnPath.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)Z";
			IntPtr native_polyline = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polyline);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polyline);
				__args [2] = new JniArgumentValue (geodesic);
				__args [3] = new JniArgumentValue (tolerance);
				var __rm = _members.StaticMethods.InvokeBooleanMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polyline);
				GC.KeepAlive (point);
				GC.KeepAlive (polyline);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='locationIndexOnEdgeOrPath' and count(parameter)=5 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean'] and parameter[4][@type='boolean'] and parameter[5][@type='double']]"
		[Register ("locationIndexOnEdgeOrPath", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZZD)I", "")]
		public unsafe static int LocationIndexOnEdgeOrPath (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> poly, bool closed, bool geodesic, double toleranceEarth)
		{
			// Five parameters, descriptor (LatLng, List, Z, Z, D)I, returning an int through
			// InvokeInt32Method. The two booleans, closed then geodesic, sit next to each other.
			// Swapping their assignments below would still compile and run, but each flag would
			// land in the other's place.
			const string __id = "locationIndexOnEdgeOrPath.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZZD)I";
			IntPtr native_poly = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (poly);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [5];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_poly);
				__args [2] = new JniArgumentValue (closed);
				__args [3] = new JniArgumentValue (geodesic);
				__args [4] = new JniArgumentValue (toleranceEarth);
				// The Java int arrives as a C# int and is returned unchanged; its meaning is
				// decided by the Java method.
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_poly);
				GC.KeepAlive (point);
				GC.KeepAlive (poly);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='locationIndexOnPath' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean']]"
		[Register ("locationIndexOnPath", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)I", "")]
		public unsafe static int LocationIndexOnPath (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> polyline, bool geodesic)
		{
			// Shortest locationIndexOnPath overload, (LatLng, List, Z)I. Like the other index
			// methods, it returns the Java int as is.
			const string __id = "locationIndexOnPath.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;Z)I";
			IntPtr native_polyline = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (polyline);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_polyline);
				__args [2] = new JniArgumentValue (geodesic);
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_polyline);
				GC.KeepAlive (point);
				GC.KeepAlive (polyline);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='locationIndexOnPath' and count(parameter)=4 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[3][@type='boolean'] and parameter[4][@type='double']]"
		[Register ("locationIndexOnPath", "(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)I", "")]
		public unsafe static int LocationIndexOnPath (global::Android.Gms.Maps.Model.LatLng point, global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> poly, bool geodesic, double tolerance)
		{
			// Adds a double tolerance, giving the descriptor (LatLng, List, Z, D)I. The list
			// parameter is named poly here but polyline in the overload above, which has no effect
			// on the JNI call.
			const string __id = "locationIndexOnPath.(Lcom/google/android/gms/maps/model/LatLng;Ljava/util/List;ZD)I";
			IntPtr native_poly = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (poly);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [4];
				__args [0] = new JniArgumentValue (((object) point) == null ? IntPtr.Zero : ((global::Java.Lang.Object) point).Handle);
				__args [1] = new JniArgumentValue (native_poly);
				__args [2] = new JniArgumentValue (geodesic);
				__args [3] = new JniArgumentValue (tolerance);
				var __rm = _members.StaticMethods.InvokeInt32Method (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_poly);
				GC.KeepAlive (point);
				GC.KeepAlive (poly);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='PolyUtil']/method[@name='simplify' and count(parameter)=2 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>'] and parameter[2][@type='double']]"
		[Register ("simplify", "(Ljava/util/List;D)Ljava/util/List;", "")]
		public unsafe static global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> Simplify (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> poly, double tolerance)
		{
			// The descriptor (Ljava/util/List;D)Ljava/util/List; takes a list and a double and
			// returns a Java list. Two list references are therefore in play: the input one,
			// deleted in the finally, and the returned one, handed to the result wrapper.
			const string __id = "simplify.(Ljava/util/List;D)Ljava/util/List;";
			IntPtr native_poly = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (poly);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (native_poly);
				__args [1] = new JniArgumentValue (tolerance);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// The returned list is wrapped with TransferLocalRef, so the wrapper owns that
				// reference and it must not be deleted here.
				return global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_poly);
				GC.KeepAlive (poly);
			}
		}

	}

	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']"
	[global::Android.Runtime.Register ("com/google/maps/android/SphericalUtil", DoNotGenerateAcw = true)]
	public class SphericalUtil : global::Java.Lang.Object {
		/// <summary>
		/// Same member-table pattern as PolyUtil, bound to the SphericalUtil Java class. The two
		/// tables are separate, so a method key only resolves against the class it was written for.
		/// </summary>
		static readonly global::Java.Interop.JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/SphericalUtil", typeof (SphericalUtil));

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
		/// As in PolyUtil, the only constructor wraps an existing Java reference. All behaviour is
		/// reached through the static methods.
		/// </summary>
		protected SphericalUtil (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeArea' and count(parameter)=1 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>']]"
		[Register ("computeArea", "(Ljava/util/List;)D", "")]
		public unsafe static double ComputeArea (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> path)
		{
			// One list in, a double out, with descriptor (Ljava/util/List;)D. The result is read
			// with InvokeDoubleMethod, so there is no result reference to free.
			const string __id = "computeArea.(Ljava/util/List;)D";
			IntPtr native_path = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (path);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_path);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_path);
				GC.KeepAlive (path);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeDistanceBetween' and count(parameter)=2 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='com.google.android.gms.maps.model.LatLng']]"
		[Register ("computeDistanceBetween", "(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D", "")]
		public unsafe static double ComputeDistanceBetween (global::Android.Gms.Maps.Model.LatLng from, global::Android.Gms.Maps.Model.LatLng to)
		{
			// Two LatLng objects in, a double out. There is no list and no local reference of its
			// own, so the finally only keeps both wrappers alive.
			const string __id = "computeDistanceBetween.(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D";
			try 
			{
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (((object) from) == null ? IntPtr.Zero : ((global::Java.Lang.Object) from).Handle);
				__args [1] = new JniArgumentValue (((object) to) == null ? IntPtr.Zero : ((global::Java.Lang.Object) to).Handle);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				GC.KeepAlive (from);
				GC.KeepAlive (to);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeHeading' and count(parameter)=2 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='com.google.android.gms.maps.model.LatLng']]"
		[Register ("computeHeading", "(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D", "")]
		public unsafe static double ComputeHeading (global::Android.Gms.Maps.Model.LatLng from, global::Android.Gms.Maps.Model.LatLng to)
		{
			// Same shape as ComputeDistanceBetween, (LatLng, LatLng)D. Only the Java method name
			// in the key differs, so code copied from one to the other must change the key as
			// well.
			const string __id = "computeHeading.(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;)D";
			try 
			{
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue (((object) from) == null ? IntPtr.Zero : ((global::Java.Lang.Object) from).Handle);
				__args [1] = new JniArgumentValue (((object) to) == null ? IntPtr.Zero : ((global::Java.Lang.Object) to).Handle);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				GC.KeepAlive (from);
				GC.KeepAlive (to);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeLength' and count(parameter)=1 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>']]"
		[Register ("computeLength", "(Ljava/util/List;)D", "")]
		public unsafe static double ComputeLength (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> path)
		{
			// Same shape as ComputeArea, (Ljava/util/List;)D. The list reference is released in
			// the finally, like every other list-taking method here.
			const string __id = "computeLength.(Ljava/util/List;)D";
			IntPtr native_path = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (path);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_path);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_path);
				GC.KeepAlive (path);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeOffset' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='double'] and parameter[3][@type='double']]"
		[Register ("computeOffset", "(Lcom/google/android/gms/maps/model/LatLng;DD)Lcom/google/android/gms/maps/model/LatLng;", "")]
		public unsafe static global::Android.Gms.Maps.Model.LatLng ComputeOffset (global::Android.Gms.Maps.Model.LatLng from, double distance, double heading)
		{
			// The descriptor (LatLng, D, D)LatLng takes a point and two doubles and returns a Java
			// LatLng. Slot 1 takes distance and slot 2 takes heading. Both are doubles, so a swap
			// would not be caught by the types and would silently change the call.
			const string __id = "computeOffset.(Lcom/google/android/gms/maps/model/LatLng;DD)Lcom/google/android/gms/maps/model/LatLng;";
			try 
			{
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) from) == null ? IntPtr.Zero : ((global::Java.Lang.Object) from).Handle);
				__args [1] = new JniArgumentValue (distance);
				__args [2] = new JniArgumentValue (heading);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// GetObject wraps the returned Java LatLng and takes over its local reference.
				// Only from needs KeepAlive, since the two doubles were passed by value.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLng> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				GC.KeepAlive (from);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeOffsetOrigin' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='double'] and parameter[3][@type='double']]"
		[Register ("computeOffsetOrigin", "(Lcom/google/android/gms/maps/model/LatLng;DD)Lcom/google/android/gms/maps/model/LatLng;", "")]
		public unsafe static global::Android.Gms.Maps.Model.LatLng ComputeOffsetOrigin (global::Android.Gms.Maps.Model.LatLng to, double distance, double heading)
		{
			// Same descriptor shape as ComputeOffset. Here the point parameter is named to and
			// goes in slot 0, with distance and heading after it in the same order.
			const string __id = "computeOffsetOrigin.(Lcom/google/android/gms/maps/model/LatLng;DD)Lcom/google/android/gms/maps/model/LatLng;";
			try 
			{
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) to) == null ? IntPtr.Zero : ((global::Java.Lang.Object) to).Handle);
				__args [1] = new JniArgumentValue (distance);
				__args [2] = new JniArgumentValue (heading);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// As in ComputeOffset, the returned LatLng wrapper owns its reference, so nothing
				// is deleted for it here.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLng> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				GC.KeepAlive (to);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='computeSignedArea' and count(parameter)=1 and parameter[1][@type='java.util.List<com.google.android.gms.maps.model.LatLng>']]"
		[Register ("computeSignedArea", "(Ljava/util/List;)D", "")]
		public unsafe static double ComputeSignedArea (global::System.Collections.Generic.IList<global::Android.Gms.Maps.Model.LatLng> path)
		{
			// Same (Ljava/util/List;)D shape as ComputeArea under a different Java name. Whatever
			// sign the Java double carries is passed back untouched.
			const string __id = "computeSignedArea.(Ljava/util/List;)D";
			IntPtr native_path = global::Android.Runtime.JavaList<global::Android.Gms.Maps.Model.LatLng>.ToLocalJniHandle (path);
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_path);
				var __rm = _members.StaticMethods.InvokeDoubleMethod (__id, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_path);
				GC.KeepAlive (path);
			}
		}

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android']/class[@name='SphericalUtil']/method[@name='interpolate' and count(parameter)=3 and parameter[1][@type='com.google.android.gms.maps.model.LatLng'] and parameter[2][@type='com.google.android.gms.maps.model.LatLng'] and parameter[3][@type='double']]"
		[Register ("interpolate", "(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;D)Lcom/google/android/gms/maps/model/LatLng;", "")]
		public unsafe static global::Android.Gms.Maps.Model.LatLng Interpolate (global::Android.Gms.Maps.Model.LatLng from, global::Android.Gms.Maps.Model.LatLng to, double fraction)
		{
			// The descriptor (LatLng, LatLng, D)LatLng takes two points and a fraction and returns
			// a new LatLng wrapper. For example, a fraction of 0.25 is copied into slot 2 as the
			// double 0.25; the managed side does not clamp it.
			const string __id = "interpolate.(Lcom/google/android/gms/maps/model/LatLng;Lcom/google/android/gms/maps/model/LatLng;D)Lcom/google/android/gms/maps/model/LatLng;";
			try 
			{
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue (((object) from) == null ? IntPtr.Zero : ((global::Java.Lang.Object) from).Handle);
				__args [1] = new JniArgumentValue (((object) to) == null ? IntPtr.Zero : ((global::Java.Lang.Object) to).Handle);
				__args [2] = new JniArgumentValue (fraction);
				var __rm = _members.StaticMethods.InvokeObjectMethod (__id, __args);
				// Both points were passed as raw handles, so both are kept alive until the call
				// returns. The result wrapper owns the returned reference.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLng> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				GC.KeepAlive (from);
				GC.KeepAlive (to);
			}
		}

	}
}
