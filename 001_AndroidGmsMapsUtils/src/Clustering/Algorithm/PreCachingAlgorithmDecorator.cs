/*
 * Wraps a Java clustering decorator that is built around another algorithm, and forwards item
 * management and cluster queries to it on the Java side. Each public member packs its arguments,
 * invokes the Java method named by its "name.signature" string through _members, and converts the
 * result back. Each static n_ method is the path from Java into managed overrides, resolved
 * through lazily created, cached delegates. Item arguments travel as temporary local JNI
 * references that are deleted in a finally block; collections cross the boundary through
 * JavaCollection, and cluster results through JavaSet.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm {
	[Register ("com/google/maps/android/clustering/algo/PreCachingAlgorithmDecorator", DoNotGenerateAcw = true)]
	[JavaTypeParameters (new string [] { "T extends com.google.maps.android.clustering.ClusterItem" })]
	public class PreCachingAlgorithmDecorator : AbstractAlgorithm {
		// Peer member table for the Java class; all lookups below resolve through it, so every
		// name and signature string must match the Java declaration.
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/PreCachingAlgorithmDecorator", typeof (PreCachingAlgorithmDecorator));

		// One cached delegate per Java method that can call back into managed code, ten in all;
		// each stays null until its handler getter first runs.
		static Delegate cb_getItems;
		static Delegate cb_getMaxDistanceBetweenClusteredItems;
		static Delegate cb_setMaxDistanceBetweenClusteredItems_I;
		static Delegate cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
		static Delegate cb_addItems_Ljava_util_Collection_;
		static Delegate cb_clearItems;
		static Delegate cb_getClusters_F;
		static Delegate cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
		static Delegate cb_removeItems_Ljava_util_Collection_;
		static Delegate cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;

		internal static IntPtr class_ref {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		protected override Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		// Wraps an already existing Java object; transfer decides whether this wrapper owns the
		// reference.
		protected PreCachingAlgorithmDecorator (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		[Register (".ctor", "(Lcom/google/maps/android/clustering/algo/Algorithm;)V", "")]
		public unsafe PreCachingAlgorithmDecorator (IAlgorithm algorithm) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string signature = "(Lcom/google/maps/android/clustering/algo/Algorithm;)V";
			// A set handle means a Java instance already backs this peer, so no second one is
			// created.
			if (Handle != IntPtr.Zero)
				return;
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				// The wrapped algorithm must be a Java.Lang.Object, because the cast throws
				// otherwise; null is sent to Java as a zero handle.
				args [0] = new JniArgumentValue (algorithm == null ? IntPtr.Zero : ((Java.Lang.Object) algorithm).Handle);
				// Creates the Java object, takes ownership of its local reference, then finishes
				// construction with the same signature and arguments, in that order.
				var created = _members.InstanceMethods.StartCreateInstance (signature, GetType (), args);
				SetHandle (created.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance (signature, this, args);
			} finally {
				// Keeps the algorithm wrapper, and its handle, alive until the Java constructor
				// has used it.
				GC.KeepAlive (algorithm);
			}
		}

		static Delegate GetGetItemsHandler ()
		{
			if (cb_getItems == null)
				cb_getItems = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_L (n_GetItems));
			return cb_getItems;
		}

		// Called from Java: the managed Items collection is turned into a new local reference that
		// is returned to the Java caller.
		static IntPtr n_GetItems (IntPtr jnienv, IntPtr native__this)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JavaCollection.ToLocalJniHandle (self.Items);
		}

		public override unsafe ICollection Items {
			[Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
			get {
				var result = _members.InstanceMethods.InvokeVirtualObjectMethod ("getItems.()Ljava/util/Collection;", this, null);
				// TransferLocalRef hands the returned local reference to the collection wrapper,
				// so it is not deleted here.
				return JavaCollection.FromJniHandle (result.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		static Delegate GetGetMaxDistanceBetweenClusteredItemsHandler ()
		{
			if (cb_getMaxDistanceBetweenClusteredItems == null)
				cb_getMaxDistanceBetweenClusteredItems = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_I (n_GetMaxDistanceBetweenClusteredItems));
			return cb_getMaxDistanceBetweenClusteredItems;
		}

		// Getter callback for Java; returns the managed property value, which runs any override.
		static int n_GetMaxDistanceBetweenClusteredItems (IntPtr jnienv, IntPtr native__this)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return self.MaxDistanceBetweenClusteredItems;
		}

		static Delegate GetSetMaxDistanceBetweenClusteredItems_IHandler ()
		{
			if (cb_setMaxDistanceBetweenClusteredItems_I == null)
				cb_setMaxDistanceBetweenClusteredItems_I = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPI_V (n_SetMaxDistanceBetweenClusteredItems_I));
			return cb_setMaxDistanceBetweenClusteredItems_I;
		}

		// Setter callback for Java; the int goes straight into the managed property setter.
		static void n_SetMaxDistanceBetweenClusteredItems_I (IntPtr jnienv, IntPtr native__this, int maxDistance)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			self.MaxDistanceBetweenClusteredItems = maxDistance;
		}

		// The getter and setter map to two separate Java methods, each with its own registration
		// and callback.
		public override unsafe int MaxDistanceBetweenClusteredItems {
			[Register ("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler")]
			get {
				return _members.InstanceMethods.InvokeVirtualInt32Method ("getMaxDistanceBetweenClusteredItems.()I", this, null);
			}
			[Register ("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler")]
			set {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (value);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("setMaxDistanceBetweenClusteredItems.(I)V", this, args);
			}
		}

		static Delegate GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_Z (n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_));
			return cb_addItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		// Java hands over the item without ownership; it is wrapped as a plain Java.Lang.Object,
		// not a typed cluster item, before AddItem runs.
		static bool n_AddItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_item)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			var item = Java.Lang.Object.GetObject<Java.Lang.Object> (native_item, JniHandleOwnership.DoNotTransfer);
			return self.AddItem (item);
		}

		[Register ("addItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetAddItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
		public override unsafe bool AddItem (Java.Lang.Object item)
		{
			// A fresh local reference is made for the call and deleted in finally even if the Java
			// call throws, so repeated calls do not leave local references behind; KeepAlive keeps
			// item alive until then.
			IntPtr native_item = JNIEnv.ToLocalJniHandle (item);
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (native_item);
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("addItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z", this, args);
			} finally {
				JNIEnv.DeleteLocalRef (native_item);
				GC.KeepAlive (item);
			}
		}

		static Delegate GetAddItems_Ljava_util_Collection_Handler ()
		{
			if (cb_addItems_Ljava_util_Collection_ == null)
				cb_addItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_Z (n_AddItems_Ljava_util_Collection_));
			return cb_addItems_Ljava_util_Collection_;
		}

		static bool n_AddItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_items)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// The incoming collection is wrapped without taking ownership, since the Java caller
			// still holds it.
			var items = JavaCollection.FromJniHandle (native_items, JniHandleOwnership.DoNotTransfer);
			return self.AddItems (items);
		}

		[Register ("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler")]
		public override unsafe bool AddItems (ICollection items)
		{
			// Items are converted to a local Java collection reference for the call; as in
			// AddItem, the reference is deleted and the managed collection kept alive in finally.
			IntPtr native_items = JavaCollection.ToLocalJniHandle (items);
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (native_items);
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("addItems.(Ljava/util/Collection;)Z", this, args);
			} finally {
				JNIEnv.DeleteLocalRef (native_items);
				GC.KeepAlive (items);
			}
		}

		static Delegate GetClearItemsHandler ()
		{
			if (cb_clearItems == null)
				cb_clearItems = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_V (n_ClearItems));
			return cb_clearItems;
		}

		static void n_ClearItems (IntPtr jnienv, IntPtr native__this)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Dispatches to the virtual ClearItems so a managed override is the one that runs.
			self.ClearItems ();
		}

		[Register ("clearItems", "()V", "GetClearItemsHandler")]
		public override unsafe void ClearItems ()
		{
			_members.InstanceMethods.InvokeVirtualVoidMethod ("clearItems.()V", this, null);
		}

		static Delegate GetGetClusters_FHandler ()
		{
			if (cb_getClusters_F == null)
				cb_getClusters_F = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPF_L (n_GetClusters_F));
			return cb_getClusters_F;
		}

		// Called from Java with the zoom; the managed result is converted to a local java.util.Set
		// reference for the caller.
		static IntPtr n_GetClusters_F (IntPtr jnienv, IntPtr native__this, float zoom)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return JavaSet.ToLocalJniHandle (self.GetClusters (zoom));
		}

		[Register ("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler")]
		public override unsafe ICollection GetClusters (float zoom)
		{
			JniArgumentValue* args = stackalloc JniArgumentValue [1];
			args [0] = new JniArgumentValue (zoom);
			// The zoom float is the only argument; the Java Set comes back as a local reference
			// that JavaSet takes ownership of, and it is returned as an ICollection.
			var result = _members.InstanceMethods.InvokeVirtualObjectMethod ("getClusters.(F)Ljava/util/Set;", this, args);
			return JavaSet.FromJniHandle (result.Handle, JniHandleOwnership.TransferLocalRef);
		}

		static Delegate GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_Z (n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_));
			return cb_removeItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		static bool n_RemoveItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_item)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Same ownership rule as the AddItem callback: the item is borrowed from Java and
			// wrapped as a plain object.
			var item = Java.Lang.Object.GetObject<Java.Lang.Object> (native_item, JniHandleOwnership.DoNotTransfer);
			return self.RemoveItem (item);
		}

		[Register ("removeItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetRemoveItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
		public override unsafe bool RemoveItem (Java.Lang.Object item)
		{
			// Same local-reference pattern as AddItem: the reference is created for the call,
			// deleted in finally, and item is kept alive until then.
			IntPtr native_item = JNIEnv.ToLocalJniHandle (item);
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (native_item);
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("removeItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z", this, args);
			} finally {
				JNIEnv.DeleteLocalRef (native_item);
				GC.KeepAlive (item);
			}
		}

		static Delegate GetRemoveItems_Ljava_util_Collection_Handler ()
		{
			if (cb_removeItems_Ljava_util_Collection_ == null)
				cb_removeItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_Z (n_RemoveItems_Ljava_util_Collection_));
			return cb_removeItems_Ljava_util_Collection_;
		}

		static bool n_RemoveItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_items)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Borrows the Java collection without ownership before calling the managed
			// RemoveItems.
			var items = JavaCollection.FromJniHandle (native_items, JniHandleOwnership.DoNotTransfer);
			return self.RemoveItems (items);
		}

		[Register ("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler")]
		public override unsafe bool RemoveItems (ICollection items)
		{
			// Converts the collection to a local reference for the call and deletes it in finally,
			// whether or not the Java call succeeds.
			IntPtr native_items = JavaCollection.ToLocalJniHandle (items);
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (native_items);
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("removeItems.(Ljava/util/Collection;)Z", this, args);
			} finally {
				JNIEnv.DeleteLocalRef (native_items);
				GC.KeepAlive (items);
			}
		}

		static Delegate GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler ()
		{
			if (cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ == null)
				cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_Z (n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_));
			return cb_updateItem_Lcom_google_maps_android_clustering_ClusterItem_;
		}

		static bool n_UpdateItem_Lcom_google_maps_android_clustering_ClusterItem_ (IntPtr jnienv, IntPtr native__this, IntPtr native_item)
		{
			var self = Java.Lang.Object.GetObject<PreCachingAlgorithmDecorator> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			// Borrows the Java item without ownership and calls the managed UpdateItem, returning
			// its result to Java.
			var item = Java.Lang.Object.GetObject<Java.Lang.Object> (native_item, JniHandleOwnership.DoNotTransfer);
			return self.UpdateItem (item);
		}

		[Register ("updateItem", "(Lcom/google/maps/android/clustering/ClusterItem;)Z", "GetUpdateItem_Lcom_google_maps_android_clustering_ClusterItem_Handler")]
		public override unsafe bool UpdateItem (Java.Lang.Object item)
		{
			// The local reference for the item lives only for this call; the finally block deletes
			// it and keeps item reachable until the Java method returns.
			IntPtr native_item = JNIEnv.ToLocalJniHandle (item);
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				args [0] = new JniArgumentValue (native_item);
				return _members.InstanceMethods.InvokeVirtualBooleanMethod ("updateItem.(Lcom/google/maps/android/clustering/ClusterItem;)Z", this, args);
			} finally {
				JNIEnv.DeleteLocalRef (native_item);
				GC.KeepAlive (item);
			}
		}
	}
}
