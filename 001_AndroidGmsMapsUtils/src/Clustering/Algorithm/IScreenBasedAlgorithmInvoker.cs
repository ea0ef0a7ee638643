/*
 * Wraps a Java object that implements the ScreenBasedAlgorithm clustering interface so managed
 * code can call it, and also carries static callbacks that let Java call into a managed
 * implementation of the same interface. For each interface member, the managed method or property
 * looks up its JNI method ID once against class_ref. It then marshals arguments into JValue slots
 * or temporary local references and calls into Java. The matching static n_ callback, reached
 * through a delegate that its Get…Handler method builds once and caches, turns incoming JNI
 * handles into managed objects and forwards to the managed implementation. The constructor checks
 * the handle and keeps the object's runtime class as a global reference that Dispose releases, and
 * every cached method ID depends on that class reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Java.Interop;

using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm {
	/// <summary>
	/// Maps this type to the Java interface name, and DoNotGenerateAcw=true means no Java callable
	/// wrapper is generated for the invoker itself.
	/// </summary>
	[Register("com/google/maps/android/clustering/algo/ScreenBasedAlgorithm", DoNotGenerateAcw=true)]
	internal class IScreenBasedAlgorithmInvoker : Java.Lang.Object, IScreenBasedAlgorithm {
		/// <summary>
		/// This is the interface class taken from _members, used only for the instance check in
		/// Validate; it is distinct from class_ref, which is the wrapped object's concrete class.
		/// </summary>
		static IntPtr java_class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}
		/// <summary>
		/// Global reference to the concrete Java class of the wrapped object, created in the
		/// constructor and released in Dispose; every GetMethodID lookup in this type resolves
		/// against it, so calls rely on it still being set.
		/// </summary>
		IntPtr class_ref;

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// Returns the concrete class reference, so JNI lookups done by the base type resolve
		/// against the object's actual class rather than the interface.
		/// </summary>
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return class_ref; }
		}

		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Returns a managed IScreenBasedAlgorithm for a Java handle, where transfer states whether
		/// the caller's reference is handed over, kept, or is a local reference to be released.
		/// </summary>
		public static IScreenBasedAlgorithm GetObject (IntPtr handle, JniHandleOwnership transfer)
		{
			return GetObject<IScreenBasedAlgorithm> (handle, transfer);
		}

		/// <summary>
		/// Runs inside the constructor's base call, so a handle that is not an instance of the
		/// interface throws InvalidCastException naming the object's real Java class, and no
		/// wrapper is built.
		/// </summary>
		static IntPtr Validate (IntPtr handle)
		{
			if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
				throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.",
						JNIEnv.GetClassNameFromInstance (handle), "com.google.maps.android.clustering.algo.ScreenBasedAlgorithm"));
			return handle;
		}

		/// <summary>
		/// Deletes the class global reference at most once and zeroes the field, so a second
		/// Dispose skips the delete, then lets the base type release the object handle itself.
		/// </summary>
		protected override void Dispose (bool disposing)
		{
			if (class_ref != IntPtr.Zero)
				JNIEnv.DeleteGlobalRef (class_ref);
			class_ref = IntPtr.Zero;
			base.Dispose (disposing);
		}

		/// <summary>
		/// GetObjectClass yields a local reference valid only for the current JNI frame, so it is
		/// promoted to a global reference for the wrapper's lifetime and the local one is freed
		/// right away to keep the local reference table small.
		/// </summary>
		public IScreenBasedAlgorithmInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
		{
			IntPtr local_ref = JNIEnv.GetObjectClass (Handle);
			class_ref = JNIEnv.NewGlobalRef (local_ref);
			JNIEnv.DeleteLocalRef (local_ref);
		}

		/// <summary>
		/// Shared by all instances; holds the marshalling delegate for onCameraChange once it has
		/// been built.
		/// </summary>
		static Delegate cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
#pragma warning disable 0169
		/// <summary>
		/// Builds the delegate on first request and returns the same instance afterwards.
		/// </summary>
		static Delegate GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler ()
		{
			if (cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ == null)
				cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_);
			return cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
		}

		/// <summary>
		/// Entry point when Java calls onCameraChange on a managed implementation; both handles are
		/// borrowed (DoNotTransfer) because the JVM owns them for the call's duration.
		/// </summary>
		static void n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Android.Gms.Maps.Model.CameraPosition p0 = GetObject<Android.Gms.Maps.Model.CameraPosition> (native_p0, JniHandleOwnership.DoNotTransfer);
			__this.OnCameraChange (p0);
		}
#pragma warning restore 0169

		/// <summary>
		/// Per-instance method ID cache; zero means not yet looked up, and the first OnCameraChange
		/// fills it.
		/// </summary>
		IntPtr id_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
		public unsafe void OnCameraChange (Android.Gms.Maps.Model.CameraPosition p0)
		{
			if (id_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ == IntPtr.Zero)
				id_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ = JNIEnv.GetMethodID (class_ref, "onCameraChange", "(Lcom/google/android/gms/maps/model/CameraPosition;)V");
			// One stack-allocated argument slot; a null position is sent as IntPtr.Zero, which
			// Java sees as null. The existing handle is passed directly, so no local reference is
			// created or deleted here, unlike AddItem.
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0 == null ? IntPtr.Zero : ((Java.Lang.Object) p0).Handle);
			JNIEnv.CallVoidMethod (Handle, id_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_, __args);
		}

		static Delegate cb_shouldReclusterOnMapMovement;
#pragma warning disable 0169
		static Delegate GetShouldReclusterOnMapMovementHandler ()
		{
			if (cb_shouldReclusterOnMapMovement == null)
				cb_shouldReclusterOnMapMovement = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_ShouldReclusterOnMapMovement);
			return cb_shouldReclusterOnMapMovement;
		}

		/// <summary>
		/// Forwards Java's shouldReclusterOnMapMovement call and returns the managed boolean
		/// unchanged.
		/// </summary>
		static bool n_ShouldReclusterOnMapMovement (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.ShouldReclusterOnMapMovement ();
		}
#pragma warning restore 0169

		IntPtr id_shouldReclusterOnMapMovement;
		/// <summary>
		/// Takes no arguments, so it calls through the cached ID with no JValue array; "()Z" is the
		/// JNI signature for a boolean-returning method with no parameters.
		/// </summary>
		public bool ShouldReclusterOnMapMovement ()
		{
			if (id_shouldReclusterOnMapMovement == IntPtr.Zero)
				id_shouldReclusterOnMapMovement = JNIEnv.GetMethodID (class_ref, "shouldReclusterOnMapMovement", "()Z");
			return JNIEnv.CallBooleanMethod (Handle, id_shouldReclusterOnMapMovement);
		}

		static Delegate cb_getItems;
#pragma warning disable 0169
		static Delegate GetGetItemsHandler ()
		{
			if (cb_getItems == null)
				cb_getItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetItems);
			return cb_getItems;
		}

		/// <summary>
		/// Converts the managed Items collection into a new local JNI handle that is returned to
		/// Java.
		/// </summary>
		static IntPtr n_GetItems (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JavaCollection.ToLocalJniHandle ( __this.Items);
		}
#pragma warning restore 0169

		IntPtr id_getItems;
		/// <summary>
		/// Each read makes a new JNI call; TransferLocalRef hands the returned local reference to
		/// the wrapper, which then owns and releases it.
		/// </summary>
		public global::System.Collections.ICollection Items {
			get {
				if (id_getItems == IntPtr.Zero)
					id_getItems = JNIEnv.GetMethodID (class_ref, "getItems", "()Ljava/util/Collection;");
				return JavaCollection.FromJniHandle (JNIEnv.CallObjectMethod  (Handle, id_getItems), JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate cb_getMaxDistanceBetweenClusteredItems;
#pragma warning disable 0169
		static Delegate GetGetMaxDistanceBetweenClusteredItemsHandler ()
		{
			if (cb_getMaxDistanceBetweenClusteredItems == null)
				cb_getMaxDistanceBetweenClusteredItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_I) n_GetMaxDistanceBetweenClusteredItems);
			return cb_getMaxDistanceBetweenClusteredItems;
		}

		/// <summary>
		/// Reads the managed property and returns it as a JNI int.
		/// </summary>
		static int n_GetMaxDistanceBetweenClusteredItems (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return __this.MaxDistanceBetweenClusteredItems;
		}
#pragma warning restore 0169

		static Delegate cb_setMaxDistanceBetweenClusteredItems_I;
#pragma warning disable 0169
		static Delegate GetSetMaxDistanceBetweenClusteredItems_IHandler ()
		{
			if (cb_setMaxDistanceBetweenClusteredItems_I == null)
				cb_setMaxDistanceBetweenClusteredItems_I = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPI_V) n_SetMaxDistanceBetweenClusteredItems_I);
			return cb_setMaxDistanceBetweenClusteredItems_I;
		}

		/// <summary>
		/// Java's int argument arrives as a plain C# int and is assigned straight to the managed
		/// property.
		/// </summary>
		static void n_SetMaxDistanceBetweenClusteredItems_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.MaxDistanceBetweenClusteredItems = p0;
		}
#pragma warning restore 0169

		IntPtr id_getMaxDistanceBetweenClusteredItems;
		IntPtr id_setMaxDistanceBetweenClusteredItems_I;
		/// <summary>
		/// Getter and setter each cache their own method ID. The value travels as a primitive
		/// JValue, so setting 50 sends the int 50 with no reference to create or free.
		/// </summary>
		public unsafe int MaxDistanceBetweenClusteredItems {
			get {
				if (id_getMaxDistanceBetweenClusteredItems == IntPtr.Zero)
					id_getMaxDistanceBetweenClusteredItems = JNIEnv.GetMethodID (class_ref, "getMaxDistanceBetweenClusteredItems", "()I");
				return JNIEnv.CallIntMethod  (Handle, id_getMaxDistanceBetweenClusteredItems);
			}
			set {
				if (id_setMaxDistanceBetweenClusteredItems_I == IntPtr.Zero)
					id_setMaxDistanceBetweenClusteredItems_I = JNIEnv.GetMethodID (class_ref, "setMaxDistanceBetweenClusteredItems", "(I)V");
				JValue* __args = stackalloc JValue [1];
				__args [0] = new JValue (value);
				JNIEnv.CallVoidMethod (Handle, id_setMaxDistanceBetweenClusteredItems_I, __args);
			}
		}

		static Delegate cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
		static Delegate GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_);
			return cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		/// <summary>
		/// The ClusterItem parameter is typed only as Java.Lang.Object here, so the managed
		/// implementation receives the generic wrapper for the borrowed handle.
		/// </summary>
		static bool n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.Lang.Object p0 = GetObject<Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.AddItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		IntPtr id_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
		/// <summary>
		/// ToLocalJniHandle makes a fresh local reference for the item. It is deleted once the call
		/// returns, so adding many items in a loop does not fill the local reference table. The
		/// result is whatever boolean the Java addItem returns.
		/// </summary>
		public unsafe bool AddItem (Java.Lang.Object p0)
		{
			if (id_addItem_Lcom_google_maps_android_clustering_ClusterItem_ == IntPtr.Zero)
				id_addItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNIEnv.GetMethodID (class_ref, "addItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z");
			IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (native_p0);
			bool __ret = JNIEnv.CallBooleanMethod (Handle, id_addItem_Lcom_google_maps_android_clustering_ClusterItem_, __args);
			JNIEnv.DeleteLocalRef (native_p0);
			return __ret;
		}

		static Delegate cb_addItems_Ljava_util_Collection_;
#pragma warning disable 0169
		static Delegate GetAddItems_Ljava_util_Collection_Handler ()
		{
			if (cb_addItems_Ljava_util_Collection_ == null)
				cb_addItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_AddItems_Ljava_util_Collection_);
			return cb_addItems_Ljava_util_Collection_;
		}

		static bool n_AddItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Wraps the incoming Java collection without taking ownership, since Java still owns
			// that reference.
			global::System.Collections.ICollection p0 = JavaCollection.FromJniHandle (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.AddItems (p0);
			return __ret;
		}
#pragma warning restore 0169

		IntPtr id_addItems_Ljava_util_Collection_;
		/// <summary>
		/// The managed collection is converted to a Java collection local reference for the call
		/// and freed afterwards; the boolean comes from Java's addItems.
		/// </summary>
		public unsafe bool AddItems (global::System.Collections.ICollection p0)
		{
			if (id_addItems_Ljava_util_Collection_ == IntPtr.Zero)
				id_addItems_Ljava_util_Collection_ = JNIEnv.GetMethodID (class_ref, "addItems", "(Ljava/util/Collection;)Z");
			IntPtr native_p0 = JavaCollection.ToLocalJniHandle (p0);
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (native_p0);
			bool __ret = JNIEnv.CallBooleanMethod (Handle, id_addItems_Ljava_util_Collection_, __args);
			JNIEnv.DeleteLocalRef (native_p0);
			return __ret;
		}

		static Delegate cb_clearItems;
#pragma warning disable 0169
		static Delegate GetClearItemsHandler ()
		{
			if (cb_clearItems == null)
				cb_clearItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_ClearItems);
			return cb_clearItems;
		}

		/// <summary>
		/// Forwards Java's clearItems call to the managed implementation.
		/// </summary>
		static void n_ClearItems (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.ClearItems ();
		}
#pragma warning restore 0169

		IntPtr id_clearItems;
		/// <summary>
		/// No arguments and no result; it only invokes Java's clearItems on the wrapped object.
		/// </summary>
		public void ClearItems ()
		{
			if (id_clearItems == IntPtr.Zero)
				id_clearItems = JNIEnv.GetMethodID (class_ref, "clearItems", "()V");
			JNIEnv.CallVoidMethod (Handle, id_clearItems);
		}

		static Delegate cb_getClusters_F;
#pragma warning disable 0169
		static Delegate GetGetClusters_FHandler ()
		{
			if (cb_getClusters_F == null)
				cb_getClusters_F = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPF_L) n_GetClusters_F);
			return cb_getClusters_F;
		}

		/// <summary>
		/// The zoom-type float comes in by value, and the managed result is converted into a Java
		/// Set local reference for return.
		/// </summary>
		static IntPtr n_GetClusters_F (IntPtr jnienv, IntPtr native__this, float p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JavaSet.ToLocalJniHandle ( __this.GetClusters (p0));
		}
#pragma warning restore 0169

		IntPtr id_getClusters_F;
		/// <summary>
		/// The Java method returns java.util.Set, which is wrapped with JavaSet and exposed as
		/// ICollection. For example, GetClusters(12f) sends the single float 12 and takes ownership
		/// of the returned local reference.
		/// </summary>
		public unsafe global::System.Collections.ICollection GetClusters (float p0)
		{
			if (id_getClusters_F == IntPtr.Zero)
				id_getClusters_F = JNIEnv.GetMethodID (class_ref, "getClusters", "(F)Ljava/util/Set;");
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (p0);
			return JavaSet.FromJniHandle (JNIEnv.CallObjectMethod  (Handle, id_getClusters_F, __args), JniHandleOwnership.TransferLocalRef);
		}

		static Delegate cb_lock;
#pragma warning disable 0169
		static Delegate GetLockHandler ()
		{
			if (cb_lock == null)
				cb_lock = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_Lock);
			return cb_lock;
		}

		/// <summary>
		/// Forwards Java's lock call to the managed implementation.
		/// </summary>
		static void n_Lock (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Lock ();
		}
#pragma warning restore 0169

		IntPtr id_lock;
		/// <summary>
		/// Only forwards to Java's lock; this wrapper keeps no lock state of its own, so pairing it
		/// with Unlock is left to callers and the Java object.
		/// </summary>
		public void Lock ()
		{
			if (id_lock == IntPtr.Zero)
				id_lock = JNIEnv.GetMethodID (class_ref, "lock", "()V");
			JNIEnv.CallVoidMethod (Handle, id_lock);
		}

		static Delegate cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
		static Delegate GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_);
			return cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		/// <summary>
		/// Same borrowed-handle pattern as n_AddItem, forwarding to the managed RemoveItem.
		/// </summary>
		static bool n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.Lang.Object p0 = GetObject<Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.RemoveItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		IntPtr id_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
		/// <summary>
		/// Mirrors AddItem: a temporary local reference for the item, deleted after the call, with
		/// Java's removeItem boolean returned.
		/// </summary>
		public unsafe bool RemoveItem (Java.Lang.Object p0)
		{
			if (id_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ == IntPtr.Zero)
				id_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNIEnv.GetMethodID (class_ref, "removeItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z");
			IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (native_p0);
			bool __ret = JNIEnv.CallBooleanMethod (Handle, id_removeItem_Lcom_google_maps_android_clustering_ClusterItem_, __args);
			JNIEnv.DeleteLocalRef (native_p0);
			return __ret;
		}

		static Delegate cb_removeItems_Ljava_util_Collection_;
#pragma warning disable 0169
		static Delegate GetRemoveItems_Ljava_util_Collection_Handler ()
		{
			if (cb_removeItems_Ljava_util_Collection_ == null)
				cb_removeItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_RemoveItems_Ljava_util_Collection_);
			return cb_removeItems_Ljava_util_Collection_;
		}

		/// <summary>
		/// Wraps the borrowed Java collection and forwards it to the managed RemoveItems.
		/// </summary>
		static bool n_RemoveItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			global::System.Collections.ICollection p0 = JavaCollection.FromJniHandle (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.RemoveItems (p0);
			return __ret;
		}
#pragma warning restore 0169

		IntPtr id_removeItems_Ljava_util_Collection_;
		/// <summary>
		/// Converts the managed collection to a temporary Java collection, calls removeItems, frees
		/// the reference and returns Java's boolean.
		/// </summary>
		public unsafe bool RemoveItems (global::System.Collections.ICollection p0)
		{
			if (id_removeItems_Ljava_util_Collection_ == IntPtr.Zero)
				id_removeItems_Ljava_util_Collection_ = JNIEnv.GetMethodID (class_ref, "removeItems", "(Ljava/util/Collection;)Z");
			IntPtr native_p0 = JavaCollection.ToLocalJniHandle (p0);
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (native_p0);
			bool __ret = JNIEnv.CallBooleanMethod (Handle, id_removeItems_Ljava_util_Collection_, __args);
			JNIEnv.DeleteLocalRef (native_p0);
			return __ret;
		}

		static Delegate cb_unlock;
#pragma warning disable 0169
		static Delegate GetUnlockHandler ()
		{
			if (cb_unlock == null)
				cb_unlock = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_Unlock);
			return cb_unlock;
		}

		/// <summary>
		/// Forwards Java's unlock call to the managed implementation.
		/// </summary>
		static void n_Unlock (IntPtr jnienv, IntPtr native__this)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			__this.Unlock ();
		}
#pragma warning restore 0169

		IntPtr id_unlock;
		/// <summary>
		/// Counterpart of Lock; it likewise only invokes the Java method.
		/// </summary>
		public void Unlock ()
		{
			if (id_unlock == IntPtr.Zero)
				id_unlock = JNIEnv.GetMethodID (class_ref, "unlock", "()V");
			JNIEnv.CallVoidMethod (Handle, id_unlock);
		}

		static Delegate cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
#pragma warning disable 0169
		static Delegate GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_);
			return cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		/// <summary>
		/// Borrowed handles only; the managed UpdateItem receives the item as a generic
		/// Java.Lang.Object.
		/// </summary>
		static bool n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			IScreenBasedAlgorithm __this = GetObject<IScreenBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			Java.Lang.Object p0 = GetObject<Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.UpdateItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		IntPtr id_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
		/// <summary>
		/// Same marshalling as AddItem and RemoveItem: one local reference for the item, released
		/// after Java's updateItem returns its boolean.
		/// </summary>
		public unsafe bool UpdateItem (Java.Lang.Object p0)
		{
			if (id_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ == IntPtr.Zero)
				id_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNIEnv.GetMethodID (class_ref, "updateItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z");
			IntPtr native_p0 = JNIEnv.ToLocalJniHandle (p0);
			JValue* __args = stackalloc JValue [1];
			__args [0] = new JValue (native_p0);
			bool __ret = JNIEnv.CallBooleanMethod (Handle, id_updateItem_Lcom_google_maps_android_clustering_ClusterItem_, __args);
			JNIEnv.DeleteLocalRef (native_p0);
			return __ret;
		}

		/// <summary>
		/// Binds the Java interface name to this invoker type. java_class_ref, JniPeerMembers and
		/// ThresholdType all read from it, and as a static initializer it is ready before the first
		/// Validate call.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/ScreenBasedAlgorithm", typeof (IScreenBasedAlgorithmInvoker));
	}
}
