/*
 * Forwards calls to a Java object of the clustering algorithm's abstract class through JNI, so
 * managed code can use an instance whose concrete type exists only on the Java side. Each member
 * packs its arguments into a stack-allocated JNI argument array, then invokes the Java method by
 * name and signature through the shared static peer-members table. Returned Java collections are
 * wrapped as managed collections. Managed collections passed in become temporary local references
 * that are released once the call finishes.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm {
	[global::Android.Runtime.Register ("com/google/maps/android/clustering/algo/AbstractAlgorithm", DoNotGenerateAcw=true)]
	internal class AbstractAlgorithmInvoker : global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm {
		/// <summary>
		/// Wraps an existing Java object from its JNI handle; the ownership mode tells the base
		/// class whether this wrapper takes over the reference.
		/// </summary>
		public AbstractAlgorithmInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer)
		{
		}

		[Register ("addItem", "(Ljava/lang/Object;)Z", "GetAddItem_Ljava_lang_Object_Handler")]
		public override unsafe bool AddItem (Java.Lang.Object p0)
		{
			// The key is the Java method name followed by its JNI signature, and it must match the
			// Java declaration for the method to be found.
			const string __id = "addItem.(Ljava/lang/Object;)Z";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				// A null item is passed as a zero handle, which Java receives as null.
				__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				// The abstract-method invoke dispatches virtually, so whichever Java subclass
				// backs this object supplies the result.
				var __rm = _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				// Keeps the managed wrapper reachable until the Java call returns, so its handle
				// cannot be released by garbage collection mid-call.
				GC.KeepAlive (p0);
			}
		}

		[Register ("removeItem", "(Ljava/lang/Object;)Z", "GetRemoveItem_Ljava_lang_Object_Handler")]
		public override unsafe bool RemoveItem (Java.Lang.Object p0)
		{
			const string __id = "removeItem.(Ljava/lang/Object;)Z";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				var __rm = _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				GC.KeepAlive (p0);
			}
		}

		[Register ("updateItem", "(Ljava/lang/Object;)Z", "GetUpdateItem_Ljava_lang_Object_Handler")]
		public override unsafe bool UpdateItem (Java.Lang.Object p0)
		{
			const string __id = "updateItem.(Ljava/lang/Object;)Z";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				var __rm = _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				GC.KeepAlive (p0);
			}
		}

		public override unsafe global::System.Collections.ICollection Items {
			[Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
			get {
			const string __id = "getItems.()Ljava/util/Collection;";
			
			var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, null);
			// TransferLocalRef hands the returned local reference to the wrapper, which then
			// becomes responsible for releasing it.
			return global::Android.Runtime.JavaCollection.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			}
		}

		public override unsafe int MaxDistanceBetweenClusteredItems {
			[Register ("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler")]
			get {
			// The local here holds the returned int, not a method key; the key is passed inline.
			var __id = _members.InstanceMethods.InvokeAbstractInt32Method ("getMaxDistanceBetweenClusteredItems.()I", this, null);
			return __id;
			}

			[Register ("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler")]
			set {
			const string __id = "setMaxDistanceBetweenClusteredItems.(I)V";
				JniArgumentValue* __w = stackalloc JniArgumentValue [1];
				// The int is passed as a JNI int argument.
				__w [0] = new JniArgumentValue (value);
				_members.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __w);
			}
		}

		[Register ("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler")]
		public override unsafe bool AddItems (global::System.Collections.ICollection p0)
		{
			// Builds a Java collection from the managed one as a new local reference, which this
			// method owns and must delete.
			IntPtr native_p0 = global::Android.Runtime.JavaCollection.ToLocalJniHandle (p0);

			const string __id = "addItems.(Ljava/util/Collection;)Z";
			try {
				JniArgumentValue* __w = stackalloc JniArgumentValue [1];
				__w [0] = new JniArgumentValue (native_p0);
				var __rm = _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, __w);
				return __rm;
			} finally {
				// Deleting in finally releases the local reference even if the Java call throws,
				// so repeated calls do not exhaust the local reference table.
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_p0);
			GC.KeepAlive (p0);
			}
		}

		[Register ("clearItems", "()V", "GetClearItemsHandler")]
		public override unsafe void ClearItems ()
		{
			const string __id = "clearItems.()V";
			
			// Passes null arguments because the Java method takes none.
			_members.InstanceMethods.InvokeAbstractVoidMethod (__id, this, null);
		}

		[Register ("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler")]
		public override unsafe global::System.Collections.ICollection GetClusters (float p0)
		{
			const string __id = "getClusters.(F)Ljava/util/Set;";
			
			JniArgumentValue* __args = stackalloc JniArgumentValue [1];
			// The float is passed unchanged as the Java float parameter of getClusters.
			__args [0] = new JniArgumentValue (p0);
			var __rm = _members.InstanceMethods.InvokeAbstractObjectMethod (__id, this, __args);
			// The Java method returns a Set, so it is wrapped as a JavaSet, which still satisfies
			// the declared ICollection return type.
			return global::Android.Runtime.JavaSet.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		}

		[Register ("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler")]
		public override unsafe bool RemoveItems (global::System.Collections.ICollection p0)
		{
			// Same ownership pattern as AddItems: a local reference is created here and deleted in
			// the finally block.
			IntPtr native_p0 = global::Android.Runtime.JavaCollection.ToLocalJniHandle (p0);

			const string __id = "removeItems.(Ljava/util/Collection;)Z";
			try {
				JniArgumentValue* __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_p0);
				var __rm = _members.InstanceMethods.InvokeAbstractBooleanMethod (__id, this, __args);
				return __rm;
			} finally {
				global::Android.Runtime.JNIEnv.DeleteLocalRef (native_p0);
			GC.KeepAlive (p0);
			}
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		public override JniPeerMembers JniPeerMembers {
			// Exposes the shared static table so base-class machinery resolves members against the
			// Java abstract class.
			get { return _members; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Never)]
		protected override Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// One table per type, bound to the Java class name and this invoker type; every member
		/// above looks up its Java method through it.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/AbstractAlgorithm", typeof (AbstractAlgorithmInvoker));
	}
}
