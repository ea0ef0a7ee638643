/*
 * Exposes the Java clustering base class
 * `com/google/maps/android/clustering/algo/AbstractAlgorithm` to C#, and lets C# subclasses
 * implement it. Calls go two ways. Managed calls to Lock and Unlock are forwarded to the Java
 * methods through the shared `_members` table. Java calls are routed the other way: each Register
 * attribute names a static Get…Handler. That handler builds and caches a delegate to an `n_`
 * callback. The callback finds the managed peer for the native `this` pointer, converts the
 * arguments and calls the C# member, whose result is converted back into a JNI value.
 */
using System;
using System.Collections.Generic;
using Android.Runtime;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm
{
	/// <summary>
	/// Binds this type to the existing Java class. With DoNotGenerateAcw set, no Java wrapper class
	/// is produced for this type itself. The type-parameter attribute records the Java bound on T,
	/// but the item members below take plain `Java.Lang.Object`, so nothing in C# enforces that
	/// bound.
	/// </summary>
	[global::Android.Runtime.Register("com/google/maps/android/clustering/algo/AbstractAlgorithm", DoNotGenerateAcw = true)]
	[global::Java.Interop.JavaTypeParameters(new string[]{
		"T extends com.google.maps.android.clustering.ClusterItem",
	})]
	public abstract class AbstractAlgorithm : global::Java.Lang.Object, global::Android.Gms.Maps.Utils.Clustering.Algorithm.IAlgorithm
	{

		// The JNI class handle, read from `_members`. It stays valid for as long as `_members` is
		// alive.
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		// Hands the base `Java.Lang.Object` this class's member table, so that inherited JNI
		// plumbing resolves methods against `AbstractAlgorithm` rather than against `Object`.
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		// Gives the base class the JNI class for this exact binding type, as distinct from the
		// runtime type of a subclass instance.
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		// The managed counterpart of ThresholdClass. Both come from the same `_members` instance,
		// so they always describe the same type pair.
		[global::System.Diagnostics.DebuggerBrowsable (global::System.Diagnostics.DebuggerBrowsableState.Never)]
		[global::System.ComponentModel.EditorBrowsable (global::System.ComponentModel.EditorBrowsableState.Never)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		// Used when a Java object already exists and needs a managed wrapper. The `transfer`
		// argument says whether this wrapper takes over the given JNI reference or leaves it with
		// the caller.
		protected AbstractAlgorithm (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='AbstractAlgorithm']/constructor[@name='AbstractAlgorithm' and count(parameter)=0]"
		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe AbstractAlgorithm () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// JNI signature of the no-argument Java constructor.
			const string __id = "()V";

			// The handle is already set when the Java side created the object first and this
			// managed peer is being attached to it. Creating a second Java instance here would
			// split the pair, so the constructor stops.
			if (Handle != IntPtr.Zero)
				return;

			// Allocates the Java object for `GetType()` rather than for `AbstractAlgorithm`. A C#
			// subclass therefore gets an instance of its own Java class, which is what lets Java
			// calls reach its overrides.
			var __r = _members.InstanceMethods.StartCreateInstance (__id, GetType (), null);
			// Takes ownership of the local reference, so the wrapper, not this method, is
			// responsible for releasing it.
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			// Runs the Java constructor only after the handle is set. Callbacks made during
			// construction can then find this managed object.
			_members.InstanceMethods.FinishCreateInstance (__id, this, null);
		}

		// Lazily filled cache for the `lock` callback delegate. The same null-check-then-create
		// pattern is used for every `cb_` field below.
		static Delegate? cb_lock;
#pragma warning disable 0169
		// Reached by name: the Register attribute on Lock lists `GetLockHandler` as its connector.
		static Delegate GetLockHandler ()
		{
			if (cb_lock == null)
				cb_lock = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_Lock);
			return cb_lock;
		}

		// Entry point when Java calls `lock()` on an object backed by a C# subclass. DoNotTransfer
		// leaves the incoming reference owned by the JNI caller.
		static void n_Lock (IntPtr jnienv, IntPtr native__this)
		{
			// Finds the existing managed peer for the native pointer. The `!` assumes Java never
			// calls back on an object that has no peer.
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.Lock ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='AbstractAlgorithm']/method[@name='lock' and count(parameter)=0]"
		[global::Android.Runtime.Register ("lock", "()V", "GetLockHandler")]
		public virtual unsafe void Lock ()
		{
			const string __id = "lock.()V";
			// A virtual JNI call, so Java's own dispatch chooses which `lock` implementation runs.
			_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
		}

		// Cached delegate for the `unlock` callback, filled on first request exactly as `cb_lock`
		// is.
		static Delegate? cb_unlock;
#pragma warning disable 0169
		static Delegate GetUnlockHandler ()
		{
			if (cb_unlock == null)
				cb_unlock = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_Unlock);
			return cb_unlock;
		}

		// Mirrors `n_Lock`, dispatching to the managed Unlock.
		static void n_Unlock (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.Unlock ();
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.clustering.algo']/class[@name='AbstractAlgorithm']/method[@name='unlock' and count(parameter)=0]"
		[global::Android.Runtime.Register ("unlock", "()V", "GetUnlockHandler")]
		public virtual unsafe void Unlock ()
		{
			// JNI id combining the method name and its signature, which is how `_members` looks up
			// the Java method.
			const string __id = "unlock.()V";
			_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
		}

		// Abstract, so every C# subclass must supply it. The item arrives as `Java.Lang.Object`
		// and may be null. The returned bool goes straight back to the Java caller.
		[global::Android.Runtime.Register ("addItem", "(Ljava/lang/Object;)Z", "GetAddItem_Ljava_lang_Object_Handler")]
		public abstract bool AddItem (global::Java.Lang.Object? p0);

		// Cache for the `addItem` callback delegate.
		static Delegate? cb_addItem_Ljava_lang_Object_;
#pragma warning disable 0169
		static Delegate GetAddItem_Ljava_lang_Object_Handler ()
		{
			if (cb_addItem_Ljava_lang_Object_ == null)
				cb_addItem_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_AddItem_Ljava_lang_Object_);
			return cb_addItem_Ljava_lang_Object_;
		}

		// Converts the native item handle to a managed object before calling AddItem. A zero
		// handle becomes null rather than an error.
		static bool n_AddItem_Ljava_lang_Object_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			global::Java.Lang.Object? p0 = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.AddItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		// Same shape as AddItem. Java receives the bool result unchanged.
		[global::Android.Runtime.Register ("removeItem", "(Ljava/lang/Object;)Z", "GetRemoveItem_Ljava_lang_Object_Handler")]
		public abstract bool RemoveItem (global::Java.Lang.Object? p0);

		static Delegate? cb_removeItem_Ljava_lang_Object_;
#pragma warning disable 0169
		static Delegate GetRemoveItem_Ljava_lang_Object_Handler ()
		{
			if (cb_removeItem_Ljava_lang_Object_ == null)
				cb_removeItem_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_RemoveItem_Ljava_lang_Object_);
			return cb_removeItem_Ljava_lang_Object_;
		}

		static bool n_RemoveItem_Ljava_lang_Object_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			global::Java.Lang.Object? p0 = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.RemoveItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		// Same shape as AddItem and RemoveItem, reached through `n_UpdateItem_Ljava_lang_Object_`.
		[global::Android.Runtime.Register ("updateItem", "(Ljava/lang/Object;)Z", "GetUpdateItem_Ljava_lang_Object_Handler")]
		public abstract bool UpdateItem (global::Java.Lang.Object? p0);

		static Delegate? cb_updateItem_Ljava_lang_Object_;
#pragma warning disable 0169
		static Delegate GetUpdateItem_Ljava_lang_Object_Handler ()
		{
			if (cb_updateItem_Ljava_lang_Object_ == null)
				cb_updateItem_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_UpdateItem_Ljava_lang_Object_);
			return cb_updateItem_Ljava_lang_Object_;
		}

		static bool n_UpdateItem_Ljava_lang_Object_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			global::Java.Lang.Object? p0 = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_p0, JniHandleOwnership.DoNotTransfer);
			bool __ret = __this.UpdateItem (p0);
			return __ret;
		}
#pragma warning restore 0169

		// Receives the Java collection wrapped as a non-generic ICollection, so its elements have
		// to be cast by the implementer.
		[global::Android.Runtime.Register ("addItems", "(Ljava/util/Collection;)Z", "GetAddItems_Ljava_util_Collection_Handler")]
		public abstract bool AddItems (global::System.Collections.ICollection p0);

		static Delegate? cb_addItems_Ljava_util_Collection_;
#pragma warning disable 0169
		static Delegate GetAddItems_Ljava_util_Collection_Handler ()
		{
			if (cb_addItems_Ljava_util_Collection_ == null)
				cb_addItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_AddItems_Ljava_util_Collection_);
			return cb_addItems_Ljava_util_Collection_;
		}

		// Bulk counterpart of `n_AddItem_Ljava_lang_Object_`.
		static bool n_AddItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Wraps the Java collection handle without taking ownership of it. The `!` assumes
			// Java never passes null here.
			global::System.Collections.ICollection p0 = global::Android.Runtime.JavaCollection.FromJniHandle (native_p0, JniHandleOwnership.DoNotTransfer)!;
			bool __ret = __this.AddItems (p0);
			return __ret;
		}
#pragma warning restore 0169

		// Takes no arguments and returns nothing to Java. The callback simply forwards the call.
		[global::Android.Runtime.Register ("clearItems", "()V", "GetClearItemsHandler")]
		public abstract void ClearItems ();

		static Delegate? cb_clearItems;
#pragma warning disable 0169
		static Delegate GetClearItemsHandler ()
		{
			if (cb_clearItems == null)
				cb_clearItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_ClearItems);
			return cb_clearItems;
		}

		static void n_ClearItems (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.ClearItems ();
		}
#pragma warning restore 0169

		// The float argument comes straight from Java. Java's signature promises a Set, so the
		// returned collection is converted as a set before it goes back.
		[global::Android.Runtime.Register ("getClusters", "(F)Ljava/util/Set;", "GetGetClusters_FHandler")]
		public abstract global::System.Collections.ICollection GetClusters (float p0);

		static Delegate? cb_getClusters_F;
#pragma warning disable 0169
		static Delegate GetGetClusters_FHandler ()
		{
			if (cb_getClusters_F == null)
				cb_getClusters_F = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPF_L) n_GetClusters_F);
			return cb_getClusters_F;
		}

		// Returns a new local JNI reference. Java, the caller, owns it from then on.
		static IntPtr n_GetClusters_F (IntPtr jnienv, IntPtr native__this, float p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Uses JavaSet rather than JavaCollection to match the `Ljava/util/Set;` return type
			// in the registered signature.
			return global::Android.Runtime.JavaSet.ToLocalJniHandle (__this.GetClusters (p0));
		}
#pragma warning restore 0169

		// Mirror of AddItems for removal, reached through `n_RemoveItems_Ljava_util_Collection_`.
		[global::Android.Runtime.Register ("removeItems", "(Ljava/util/Collection;)Z", "GetRemoveItems_Ljava_util_Collection_Handler")]
		public abstract bool RemoveItems (global::System.Collections.ICollection p0);

		static Delegate? cb_removeItems_Ljava_util_Collection_;
#pragma warning disable 0169
		static Delegate GetRemoveItems_Ljava_util_Collection_Handler ()
		{
			if (cb_removeItems_Ljava_util_Collection_ == null)
				cb_removeItems_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_RemoveItems_Ljava_util_Collection_);
			return cb_removeItems_Ljava_util_Collection_;
		}

		static bool n_RemoveItems_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			global::System.Collections.ICollection p0 = global::Android.Runtime.JavaCollection.FromJniHandle (native_p0, JniHandleOwnership.DoNotTransfer)!;
			bool __ret = __this.RemoveItems (p0);
			return __ret;
		}
#pragma warning restore 0169

		// Only a getter is registered, so Java can read the item collection but cannot replace it
		// through this member.
		public abstract global::System.Collections.ICollection Items {
			[global::Android.Runtime.Register ("getItems", "()Ljava/util/Collection;", "GetGetItemsHandler")]
			get;
		}

		static Delegate? cb_getItems;
#pragma warning disable 0169
		static Delegate GetGetItemsHandler ()
		{
			if (cb_getItems == null)
				cb_getItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetItems);
			return cb_getItems;
		}

		static IntPtr n_GetItems (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Converts the managed collection into a local Java Collection reference for the
			// caller.
			return global::Android.Runtime.JavaCollection.ToLocalJniHandle (__this.Items);
		}
#pragma warning restore 0169

		// The getter and setter are registered separately. Java reaches each through its own
		// connector and callback pair below.
		public abstract int MaxDistanceBetweenClusteredItems {
			[global::Android.Runtime.Register ("getMaxDistanceBetweenClusteredItems", "()I", "GetGetMaxDistanceBetweenClusteredItemsHandler")]
			get;
			[global::Android.Runtime.Register ("setMaxDistanceBetweenClusteredItems", "(I)V", "GetSetMaxDistanceBetweenClusteredItems_IHandler")]
			set;
		}

		// Cache for the getter callback. The setter keeps its own cache,
		// `cb_setMaxDistanceBetweenClusteredItems_I`.
		static Delegate? cb_getMaxDistanceBetweenClusteredItems;
#pragma warning disable 0169
		static Delegate GetGetMaxDistanceBetweenClusteredItemsHandler ()
		{
			if (cb_getMaxDistanceBetweenClusteredItems == null)
				cb_getMaxDistanceBetweenClusteredItems = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_I) n_GetMaxDistanceBetweenClusteredItems);
			return cb_getMaxDistanceBetweenClusteredItems;
		}

		static int n_GetMaxDistanceBetweenClusteredItems (IntPtr jnienv, IntPtr native__this)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return __this.MaxDistanceBetweenClusteredItems;
		}
#pragma warning restore 0169

		// Setter callback cache, kept apart from the getter's so each connector resolves
		// independently.
		static Delegate? cb_setMaxDistanceBetweenClusteredItems_I;
#pragma warning disable 0169
		static Delegate GetSetMaxDistanceBetweenClusteredItems_IHandler ()
		{
			if (cb_setMaxDistanceBetweenClusteredItems_I == null)
				cb_setMaxDistanceBetweenClusteredItems_I = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPI_V) n_SetMaxDistanceBetweenClusteredItems_I);
			return cb_setMaxDistanceBetweenClusteredItems_I;
		}

		// Passes the Java int straight to the managed setter. Any range checking is left to the
		// implementation.
		static void n_SetMaxDistanceBetweenClusteredItems_I (IntPtr jnienv, IntPtr native__this, int p0)
		{
			global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Clustering.Algorithm.AbstractAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			__this.MaxDistanceBetweenClusteredItems = p0;
		}
#pragma warning restore 0169

		// The one member table every JNI call, class handle and threshold value in this type
		// relies on. It ties the Java class name to this managed type.
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/AbstractAlgorithm", typeof (AbstractAlgorithm));
	}
}
