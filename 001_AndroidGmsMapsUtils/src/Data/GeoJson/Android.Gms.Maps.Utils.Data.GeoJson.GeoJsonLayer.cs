/*
 * Wraps a Java GeoJSON layer object so managed code can create it, add and remove features, read
 * its bounds and put it on the map, with each call crossing JNI. Constructors pack their arguments
 * into a stack array in JNI-signature order, have the runtime create the Java instance, bind the
 * returned handle and then finish construction. Public members call Java methods through the
 * static _members table by signature string. Each static n_ method runs the other way: Java passes
 * raw handles, it finds the managed peer and calls the virtual member, so a managed override runs.
 * The nested invoker calls onFeatureClick on a Java listener object.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Android.Content;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Gms.Maps.Utils.Collections;
using Android.Runtime;
using Java.Interop;
using Org.Json;
using Object = Java.Lang.Object;

namespace Android.Gms.Maps.Utils.Data.GeoJson {
	[global::Android.Runtime.Register ("com/google/maps/android/data/geojson/GeoJsonLayer", DoNotGenerateAcw=true)]
	public partial class GeoJsonLayer : global::Android.Gms.Maps.Utils.Data.Layer {

		/// <summary>
		/// JNI class handle of the Java layer class, shared by every instance and read from
		/// _members; it hides the base Layer's class_ref so code in this class resolves against the
		/// subclass.
		/// </summary>
		internal new static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Returns this type's member table, so base-class JNI calls made on this object look up
		/// methods on the GeoJsonLayer Java class rather than on Layer.
		/// </summary>
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Together with ThresholdType, tells the Java.Lang.Object base which Java class and
		/// managed type this level of the hierarchy maps to.
		/// </summary>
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
		/// Wraps a Java object that already exists instead of creating one; transfer says whether
		/// this wrapper takes over the given reference or leaves it with the caller.
		/// </summary>
		protected GeoJsonLayer (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		/// <summary>
		/// Builds the layer from a resource id plus a map and context; any null argument reaches
		/// Java as a null reference.
		/// </summary>
		[Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;ILandroid/content/Context;)V", "")]
		public unsafe GeoJsonLayer (global::Android.Gms.Maps.GoogleMap? map, int resourceId, global::Android.Content.Context? context) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Lcom/google/android/gms/maps/GoogleMap;ILandroid/content/Context;)V";

			// A non-zero handle means a Java object is already bound to this instance, for example
			// when Java created it and the runtime is wrapping it, so creating a second one is
			// skipped.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			try {
				// Three slots, filled in exactly the order of the parameters in __id; a wrong
				// order would hand Java mismatched argument types.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				// Null becomes IntPtr.Zero, which JNI passes as Java null.
				__args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
				__args [1] = new JniArgumentValue (resourceId);
				__args [2] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				// Passing the runtime type lets a managed subclass get an instance of its own Java
				// class rather than the base one.
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				// TransferLocalRef makes this object take over the local reference returned by
				// creation, so the caller must not delete it.
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				// Completes construction once the handle is bound; it has to receive the same
				// signature and argument array as StartCreateInstance.
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				// Keeps the managed wrappers reachable until the JNI call has returned, so their
				// Java handles cannot be released by the collector mid-call.
				global::System.GC.KeepAlive (map);
				global::System.GC.KeepAlive (context);
			}
		}

		/// <summary>
		/// Same path as the resource-id constructor, with the four shape managers appended as slots
		/// 3 to 6 of a seven-slot array.
		/// </summary>
		[Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;ILandroid/content/Context;Lcom/google/maps/android/collections/MarkerManager;Lcom/google/maps/android/collections/PolygonManager;Lcom/google/maps/android/collections/PolylineManager;Lcom/google/maps/android/collections/GroundOverlayManager;)V", "")]
		public unsafe GeoJsonLayer (global::Android.Gms.Maps.GoogleMap? map, int resourceId, global::Android.Content.Context? context, global::Android.Gms.Maps.Utils.Collections.MarkerManager? markerManager, global::Android.Gms.Maps.Utils.Collections.PolygonManager? polygonManager, global::Android.Gms.Maps.Utils.Collections.PolylineManager? polylineManager, global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager? groundOverlayManager) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Lcom/google/android/gms/maps/GoogleMap;ILandroid/content/Context;Lcom/google/maps/android/collections/MarkerManager;Lcom/google/maps/android/collections/PolygonManager;Lcom/google/maps/android/collections/PolylineManager;Lcom/google/maps/android/collections/GroundOverlayManager;)V";

			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [7];
				__args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
				__args [1] = new JniArgumentValue (resourceId);
				__args [2] = new JniArgumentValue ((context == null) ? IntPtr.Zero : ((global::Java.Lang.Object) context).Handle);
				__args [3] = new JniArgumentValue ((markerManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) markerManager).Handle);
				__args [4] = new JniArgumentValue ((polygonManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polygonManager).Handle);
				__args [5] = new JniArgumentValue ((polylineManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polylineManager).Handle);
				__args [6] = new JniArgumentValue ((groundOverlayManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) groundOverlayManager).Handle);
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				global::System.GC.KeepAlive (map);
				global::System.GC.KeepAlive (context);
				global::System.GC.KeepAlive (markerManager);
				global::System.GC.KeepAlive (polygonManager);
				global::System.GC.KeepAlive (polylineManager);
				global::System.GC.KeepAlive (groundOverlayManager);
			}
		}

		/// <summary>
		/// Builds the layer from an already parsed JSON object instead of a resource; two slots,
		/// map then JSON.
		/// </summary>
		[Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;Lorg/json/JSONObject;)V", "")]
		public unsafe GeoJsonLayer (global::Android.Gms.Maps.GoogleMap? map, global::Org.Json.JSONObject? geoJsonFile) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Lcom/google/android/gms/maps/GoogleMap;Lorg/json/JSONObject;)V";

			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [2];
				__args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
				__args [1] = new JniArgumentValue ((geoJsonFile == null) ? IntPtr.Zero : ((global::Java.Lang.Object) geoJsonFile).Handle);
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				global::System.GC.KeepAlive (map);
				global::System.GC.KeepAlive (geoJsonFile);
			}
		}

		/// <summary>
		/// JSON-object variant that also takes the four shape managers, in slots 2 to 5 of a
		/// six-slot array.
		/// </summary>
		[Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;Lorg/json/JSONObject;Lcom/google/maps/android/collections/MarkerManager;Lcom/google/maps/android/collections/PolygonManager;Lcom/google/maps/android/collections/PolylineManager;Lcom/google/maps/android/collections/GroundOverlayManager;)V", "")]
		public unsafe GeoJsonLayer (global::Android.Gms.Maps.GoogleMap? map, global::Org.Json.JSONObject? geoJsonFile, global::Android.Gms.Maps.Utils.Collections.MarkerManager? markerManager, global::Android.Gms.Maps.Utils.Collections.PolygonManager? polygonManager, global::Android.Gms.Maps.Utils.Collections.PolylineManager? polylineManager, global::Android.Gms.Maps.Utils.Collections.GroundOverlayManager? groundOverlayManager) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string __id = "(Lcom/google/android/gms/maps/GoogleMap;Lorg/json/JSONObject;Lcom/google/maps/android/collections/MarkerManager;Lcom/google/maps/android/collections/PolygonManager;Lcom/google/maps/android/collections/PolylineManager;Lcom/google/maps/android/collections/GroundOverlayManager;)V";

			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [6];
				__args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
				__args [1] = new JniArgumentValue ((geoJsonFile == null) ? IntPtr.Zero : ((global::Java.Lang.Object) geoJsonFile).Handle);
				__args [2] = new JniArgumentValue ((markerManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) markerManager).Handle);
				__args [3] = new JniArgumentValue ((polygonManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polygonManager).Handle);
				__args [4] = new JniArgumentValue ((polylineManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) polylineManager).Handle);
				__args [5] = new JniArgumentValue ((groundOverlayManager == null) ? IntPtr.Zero : ((global::Java.Lang.Object) groundOverlayManager).Handle);
				var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (__id, this, __args);
			} finally {
				global::System.GC.KeepAlive (map);
				global::System.GC.KeepAlive (geoJsonFile);
				global::System.GC.KeepAlive (markerManager);
				global::System.GC.KeepAlive (polygonManager);
				global::System.GC.KeepAlive (polylineManager);
				global::System.GC.KeepAlive (groundOverlayManager);
			}
		}

		/// <summary>
		/// Cached callback delegate for getBoundingBox; null until the handler below is first asked
		/// for it.
		/// </summary>
		static Delegate? cb_getBoundingBox;
#pragma warning disable 0169
		/// <summary>
		/// Creates the delegate on first use and returns the same instance afterwards.
		/// </summary>
		static Delegate GetGetBoundingBoxHandler ()
		{
			if (cb_getBoundingBox is null)
				cb_getBoundingBox = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetBoundingBox);
			return cb_getBoundingBox;
		}

		/// <summary>
		/// Java calls this with raw handles; the peer is looked up with DoNotTransfer because Java
		/// still owns native__this, and the result goes back as a new local reference.
		/// </summary>
		static IntPtr n_GetBoundingBox (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.BoundingBox);
		}
#pragma warning restore 0169

		/// <summary>
		/// Calls Java getBoundingBox; the returned local reference is handed to the wrapper, and a
		/// null Java result gives null here.
		/// </summary>
		public virtual unsafe global::Android.Gms.Maps.Model.LatLngBounds? BoundingBox {
			[Register ("getBoundingBox", "()Lcom/google/android/gms/maps/model/LatLngBounds;", "GetGetBoundingBoxHandler")]
			get {
				const string __id = "getBoundingBox.()Lcom/google/android/gms/maps/model/LatLngBounds;";
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.LatLngBounds> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		/// <summary>
		/// Cached callback delegate for addFeature, built lazily by the handler below.
		/// </summary>
		static Delegate? cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
#pragma warning disable 0169
		static Delegate GetAddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler ()
		{
			if (cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ is null)
				cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_AddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_);
			return cb_addFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
		}

		/// <summary>
		/// Both handles are borrowed from Java (DoNotTransfer) and turned into managed peers before
		/// the virtual AddFeature runs.
		/// </summary>
		static void n_AddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_feature)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			var feature = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature> (native_feature, JniHandleOwnership.DoNotTransfer)!;
			__this.AddFeature (feature);
		}
#pragma warning restore 0169

		/// <summary>
		/// Passes the feature handle to Java addFeature, with null passed as Java null; KeepAlive
		/// holds the wrapper until the call returns.
		/// </summary>
		[Register ("addFeature", "(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V", "GetAddFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler")]
		public virtual unsafe void AddFeature (global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature)
		{
			const string __id = "addFeature.(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue ((feature == null) ? IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				GC.KeepAlive (feature);
			}
		}

		/// <summary>
		/// Cached callback delegate for addLayerToMap, built lazily by the handler below.
		/// </summary>
		static Delegate? cb_addLayerToMap;
#pragma warning disable 0169
		static Delegate GetAddLayerToMapHandler ()
		{
			if (cb_addLayerToMap is null)
				cb_addLayerToMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_AddLayerToMap);
			return cb_addLayerToMap;
		}

		static void n_AddLayerToMap (IntPtr jnienv, IntPtr native__this)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.AddLayerToMap ();
		}
#pragma warning restore 0169

		/// <summary>
		/// Overrides the base Layer member; the Java method takes no arguments, so the argument
		/// pointer is null.
		/// </summary>
		[Register ("addLayerToMap", "()V", "GetAddLayerToMapHandler")]
		public override unsafe void AddLayerToMap ()
		{
			const string __id = "addLayerToMap.()V";
			_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
		}

		/// <summary>
		/// Cached callback delegate for removeFeature, built lazily by the handler below.
		/// </summary>
		static Delegate? cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
#pragma warning disable 0169
		static Delegate GetRemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler ()
		{
			if (cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ is null)
				cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_RemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_);
			return cb_removeFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_;
		}

		/// <summary>
		/// Mirror of the addFeature callback: it resolves both borrowed handles and calls the
		/// virtual RemoveFeature.
		/// </summary>
		static void n_RemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_feature)
		{
			var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			var feature = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature> (native_feature, JniHandleOwnership.DoNotTransfer)!;
			__this.RemoveFeature (feature);
		}
#pragma warning restore 0169

		/// <summary>
		/// Passes the feature handle to Java removeFeature in the same way AddFeature does.
		/// </summary>
		[Register ("removeFeature", "(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V", "GetRemoveFeature_Lcom_google_maps_android_data_geojson_GeoJsonFeature_Handler")]
		public virtual unsafe void RemoveFeature (global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonFeature? feature)
		{
			const string __id = "removeFeature.(Lcom/google/maps/android/data/geojson/GeoJsonFeature;)V";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue ((feature == null) ? IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				GC.KeepAlive (feature);
			}
		}

		/// <summary>
		/// Managed view of a Java object that implements the feature-click listener interface, used
		/// when such an object arrives from Java.
		/// </summary>
		[global::Android.Runtime.Register ("com/google/maps/android/data/geojson/GeoJsonLayer$GeoJsonOnFeatureClickListener", DoNotGenerateAcw=true)]
		internal class IGeoJsonOnFeatureClickListenerInvoker : global::Java.Lang.Object, IGeoJsonOnFeatureClickListener {
			/// <summary>
			/// Member table for the listener interface itself, separate from the outer layer's
			/// _members.
			/// </summary>
			static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonLayer$GeoJsonOnFeatureClickListener", typeof (IGeoJsonOnFeatureClickListenerInvoker));

			/// <summary>
			/// Global reference to the wrapped object's concrete Java class. It is taken in the
			/// constructor, used for method lookup and released in Dispose.
			/// </summary>
			IntPtr class_ref;

			/// <summary>
			/// Handle of the interface class; Validate checks incoming objects against it.
			/// </summary>
			static IntPtr java_class_ref {
				get {
					return _members.JniPeerType.PeerReference.Handle;
				}
			}

			[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
			[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public override global::Java.Interop.JniPeerMembers JniPeerMembers {
				get { return _members; }
			}

			[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
			[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
			protected override IntPtr ThresholdClass {
				// Reports the concrete class held in class_ref, not the interface class.
				get { return class_ref; }
			}

			[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Advanced)]
			[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
			protected override global::System.Type ThresholdType {
				get { return _members.ManagedPeerType; }
			}

			/// <summary>
			/// Returns the managed peer for a handle, typed as the listener interface.
			/// </summary>
			public static new Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer.IGeoJsonOnFeatureClickListener? GetObject (IntPtr handle, JniHandleOwnership transfer)
			{
				return global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer.IGeoJsonOnFeatureClickListener> (handle, transfer);
			}

			/// <summary>
			/// Runs inside the base-constructor call, so a handle whose object does not implement
			/// the interface throws InvalidCastException before any wrapper state is set up.
			/// </summary>
			static IntPtr Validate (IntPtr handle)
			{
				if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
					throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.",
							JNIEnv.GetClassNameFromInstance (handle), "com.google.maps.android.data.geojson.GeoJsonLayer.GeoJsonOnFeatureClickListener"));
				return handle;
			}

			/// <summary>
			/// Deletes the class global reference only if it is set and then zeroes it, so a second
			/// Dispose does not delete it twice; the base dispose runs afterwards.
			/// </summary>
			protected override void Dispose (bool disposing)
			{
				if (this.class_ref != IntPtr.Zero)
					JNIEnv.DeleteGlobalRef (this.class_ref);
				this.class_ref = IntPtr.Zero;
				base.Dispose (disposing);
			}

			/// <summary>
			/// GetObjectClass returns a local reference that is only valid for the current JNI
			/// frame, so it is promoted to a global one and the local copy is freed right away.
			/// </summary>
			public IGeoJsonOnFeatureClickListenerInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
			{
				IntPtr local_ref = JNIEnv.GetObjectClass (((global::Java.Lang.Object) this).Handle);
				this.class_ref = JNIEnv.NewGlobalRef (local_ref);
				JNIEnv.DeleteLocalRef (local_ref);
			}

			/// <summary>
			/// Cached callback delegate for onFeatureClick, built lazily by the handler below.
			/// </summary>
			static Delegate? cb_onFeatureClick_Lcom_google_maps_android_data_Feature_;
#pragma warning disable 0169
			static Delegate GetOnFeatureClick_Lcom_google_maps_android_data_Feature_Handler ()
			{
				if (cb_onFeatureClick_Lcom_google_maps_android_data_Feature_ is null)
					cb_onFeatureClick_Lcom_google_maps_android_data_Feature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnFeatureClick_Lcom_google_maps_android_data_Feature_);
				return cb_onFeatureClick_Lcom_google_maps_android_data_Feature_;
			}

			/// <summary>
			/// The feature argument is looked up as the base Feature type, and the call goes
			/// through Layer.IOnFeatureClickListener, where the member is declared.
			/// </summary>
			static void n_OnFeatureClick_Lcom_google_maps_android_data_Feature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				var __this = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLayer.IGeoJsonOnFeatureClickListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var p0 = global::Java.Lang.Object.GetObject<Android.Gms.Maps.Utils.Data.Feature> (native_p0, JniHandleOwnership.DoNotTransfer)!;
				((Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener) __this).OnFeatureClick (p0);
			}
#pragma warning restore 0169

			/// <summary>
			/// Method id for onFeatureClick, zero until the first call looks it up.
			/// </summary>
			IntPtr id_onFeatureClick_Lcom_google_maps_android_data_Feature_;
			/// <summary>
			/// Looks up the method id once against the concrete class_ref, then calls it on this
			/// object's handle with a one-element argument array.
			/// </summary>
			public unsafe void OnFeatureClick (global::Android.Gms.Maps.Utils.Data.Feature? p0)
			{
				if (id_onFeatureClick_Lcom_google_maps_android_data_Feature_ == IntPtr.Zero)
					id_onFeatureClick_Lcom_google_maps_android_data_Feature_ = JNIEnv.GetMethodID (class_ref, "onFeatureClick", "(Lcom/google/maps/android/data/Feature;)V");
				JValue* __args = stackalloc JValue [1];
				__args [0] = new JValue (p0);
				JNIEnv.CallVoidMethod  (((global::Java.Lang.Object) this).Handle, id_onFeatureClick_Lcom_google_maps_android_data_Feature_, __args);
			}
		}

		/// <summary>
		/// Ties the Java class name to this managed type; every constructor and member above
		/// resolves its JNI ids through this table.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/geojson/GeoJsonLayer", typeof (GeoJsonLayer));
	}
}
