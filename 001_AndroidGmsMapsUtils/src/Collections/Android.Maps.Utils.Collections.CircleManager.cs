/*
 * Binds a Java circle manager and its nested Collection class to .NET over JNI, so managed code
 * can make circle groups on a map, add circles from CircleOptions, hide, show or remove them, and
 * handle circle clicks. Outbound calls pass any arguments in a stack-allocated JniArgumentValue
 * array and invoke the Java method through the class's static _members table by a "name.signature"
 * key; object results are wrapped as managed peers. Inbound calls run through static n_* methods:
 * the Get*Handler named in each Register attribute lazily builds a delegate to one of them. That
 * n_* method finds the managed peer and calls the virtual member, so managed overrides take effect
 * when Java invokes the method. A Collection is constructed around the CircleManager that owns it.
 */
using Android.Runtime;
using Java.Interop;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;

namespace Android.Gms.Maps.Utils.Collections
{
	// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager']"
	[global::Android.Runtime.Register ("com/google/maps/android/collections/CircleManager", DoNotGenerateAcw = true)]
	public class CircleManager : global::Android.Gms.Maps.Utils.Collections.MapObjectManager, global::Android.Gms.Maps.GoogleMap.IOnCircleClickListener
	{
		/// <summary>
		/// Hides the base class's class_ref, so code asking this type for its class gets the
		/// CircleManager Java class and not MapObjectManager's.
		/// </summary>
		internal static new IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// The base peer machinery resolves method IDs through this table, so invocations made from
		/// this type look up methods on CircleManager's Java class.
		/// </summary>
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		public override global::Java.Interop.JniPeerMembers JniPeerMembers {
			get { return _members; }
		}

		/// <summary>
		/// ThresholdClass and ThresholdType name the Java class and managed type that this binding
		/// layer stands for; both come from the same _members table as class_ref.
		/// </summary>
		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		[DebuggerBrowsable (DebuggerBrowsableState.Never)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Used when the runtime wraps a Java object that already exists; transfer says whether
		/// this wrapper takes over the JNI reference it is given.
		/// </summary>
		protected CircleManager (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

		/// <summary>
		/// Holds the delegate for n_GetCollection_Ljava_lang_String_; it stays null until the
		/// handler is first requested.
		/// </summary>
		static Delegate? cb_getCollection_Ljava_lang_String_;
#pragma warning disable 0169
		/// <summary>
		/// Builds the delegate on first request and returns the cached one on later requests, so
		/// every registration shares one wrapper.
		/// </summary>
		static Delegate GetGetCollection_Ljava_lang_String_Handler ()
		{
			if (cb_getCollection_Ljava_lang_String_ == null)
				cb_getCollection_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetCollection_Ljava_lang_String_);
			return cb_getCollection_Ljava_lang_String_;
		}

		/// <summary>
		/// Entry point when Java calls getCollection on a managed subclass. Java owns both incoming
		/// references, so they are read with DoNotTransfer. The managed result is handed back as a
		/// new local reference for Java to own.
		/// </summary>
		static IntPtr n_GetCollection_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
		{
			// The null-forgiving operator assumes a managed peer exists for the Java object; the
			// member call two lines below relies on that.
			CircleManager? __this = global::Java.Lang.Object.GetObject<CircleManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			// Converts the Java string argument to a managed string without taking ownership of
			// its reference.
			var p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer)!;
			var __ret = JNIEnv.ToLocalJniHandle (__this.GetCollection (p0));
			return __ret;
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager']/method[@name='getCollection' and count(parameter)=1 and parameter[1][@type='java.lang.String']]"
		[Register ("getCollection", "(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;", "GetGetCollection_Ljava_lang_String_Handler")]
		public virtual unsafe global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection? GetCollection (string? p0)
		{
			// NewString creates a local JNI reference to a Java copy of p0; the finally block
			// releases it.
			IntPtr native_p0 = JNIEnv.NewString (p0);
			try {
				// One slot for the single String parameter; stackalloc keeps the argument array
				// off the heap, which is why the method is marked unsafe.
				var __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue (native_p0);
				// The key is the Java method name, a dot, then its JNI signature; it has to match
				// the Java declaration exactly or the method lookup fails at call time. The
				// declared return type is the base MapObjectManager$Collection.
				var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod ("getCollection.(Ljava/lang/String;)Lcom/google/maps/android/collections/MapObjectManager$Collection;", this, __args);
				// TransferLocalRef lets the wrapper take over the returned local reference. The
				// result is typed as the base Collection, whereas NewCollection returns
				// CircleManager.Collection.
				return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
			} finally {
				// Runs even when the Java call throws, so repeated calls do not fill the JNI local
				// reference table with string references.
				JNIEnv.DeleteLocalRef (native_p0);
			}
		}

		/// <summary>
		/// Cache for the n_NewCollection delegate, filled on first request.
		/// </summary>
		static Delegate? cb_newCollection;
#pragma warning disable 0169
		static Delegate GetNewCollectionHandler ()
		{
			if (cb_newCollection == null)
				cb_newCollection = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_NewCollection);
			return cb_newCollection;
		}

		/// <summary>
		/// Called by Java when newCollection is invoked on a managed subclass; the object returned
		/// by the managed override goes back as a local reference.
		/// </summary>
		static IntPtr n_NewCollection (IntPtr jnienv, IntPtr native__this)
		{
			CircleManager? __this = global::Java.Lang.Object.GetObject<CircleManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			return JNIEnv.ToLocalJniHandle (__this.NewCollection ());
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager']/method[@name='newCollection' and count(parameter)=0]"
		[Register ("newCollection", "()Lcom/google/maps/android/collections/CircleManager$Collection;", "GetNewCollectionHandler")]
		public virtual unsafe global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection? NewCollection ()
		{
			// The signature has no parameters and returns CircleManager$Collection, the narrower
			// type that this method's managed return type matches.
			const string __id = "newCollection.()Lcom/google/maps/android/collections/CircleManager$Collection;";
			// Null argument pointer, since the Java method takes no parameters.
			var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
			return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
		}

		/// <summary>
		/// Cache for the delegate Java uses to reach a managed OnCircleClick override.
		/// </summary>
		static Delegate? cb_onCircleClick_Lcom_google_android_gms_maps_model_Circle_;
#pragma warning disable 0169
		static Delegate GetOnCircleClick_Lcom_google_android_gms_maps_model_Circle_Handler ()
		{
			if (cb_onCircleClick_Lcom_google_android_gms_maps_model_Circle_ == null)
				cb_onCircleClick_Lcom_google_android_gms_maps_model_Circle_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnCircleClick_Lcom_google_android_gms_maps_model_Circle_);
			return cb_onCircleClick_Lcom_google_android_gms_maps_model_Circle_;
		}

		/// <summary>
		/// Reached when Java calls onCircleClick on a managed subclass; because the class
		/// implements IOnCircleClickListener, Java can deliver click events here. Both the manager
		/// and the clicked circle are wrapped without taking ownership of their references.
		/// </summary>
		static void n_OnCircleClick_Lcom_google_android_gms_maps_model_Circle_ (IntPtr jnienv, IntPtr native__this, IntPtr native_circle)
		{
			CircleManager? __this = global::Java.Lang.Object.GetObject<CircleManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			var circle = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.Circle> (native_circle, JniHandleOwnership.DoNotTransfer)!;
			__this.OnCircleClick (circle);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.android.gms.maps']/interface[@name='GoogleMap.OnCircleClickListener']/method[@name='onCircleClick' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.Circle']]"
		[Register ("onCircleClick", "(Lcom/google/android/gms/maps/model/Circle;)V", "GetOnCircleClick_Lcom_google_android_gms_maps_model_Circle_Handler")]
		public virtual unsafe void OnCircleClick (global::Android.Gms.Maps.Model.Circle circle)
		{
			// Forwards the click to the Java implementation of onCircleClick.
			try {
				var __args = stackalloc JniArgumentValue [1];
				// A null circle goes to Java as a null reference; otherwise its existing handle is
				// passed, and no new reference is made.
				__args [0] = new JniArgumentValue ((circle == null) ? IntPtr.Zero : ((global::Java.Lang.Object) circle).Handle);
				const string __id = "onCircleClick.(Lcom/google/android/gms/maps/model/Circle;)V";
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				// Keeps the managed circle wrapper reachable until the Java call returns, so a
				// collection or finalizer cannot release its handle while Java still uses it.
				global::System.GC.KeepAlive (circle);
			}
		}

		/// <summary>
		/// Cache for the delegate that lets Java reach a managed RemoveObjectFromMap override.
		/// </summary>
		static Delegate? cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Circle_;
#pragma warning disable 0169
		static Delegate GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_Circle_Handler ()
		{
			if (cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Circle_ == null)
				cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Circle_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_Circle_);
			return cb_removeObjectFromMap_Lcom_google_android_gms_maps_model_Circle_;
		}

		/// <summary>
		/// Java-side entry for removeObjectFromMap; it wraps the circle without ownership and
		/// dispatches to the virtual protected method.
		/// </summary>
		static void n_RemoveObjectFromMap_Lcom_google_android_gms_maps_model_Circle_ (IntPtr jnienv, IntPtr native__this, IntPtr native__object)
		{
			CircleManager? __this = global::Java.Lang.Object.GetObject<CircleManager> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
			var p0 = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.Circle> (native__object, JniHandleOwnership.DoNotTransfer)!;
			__this.RemoveObjectFromMap (p0);
		}
#pragma warning restore 0169

		// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager']/method[@name='removeObjectFromMap' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.Circle']]"
		[Register ("removeObjectFromMap", "(Lcom/google/android/gms/maps/model/Circle;)V", "GetRemoveObjectFromMap_Lcom_google_android_gms_maps_model_Circle_Handler")]
		protected virtual unsafe void RemoveObjectFromMap (global::Android.Gms.Maps.Model.Circle @object)
		{
			// Passes the circle to the Java removeObjectFromMap; as with OnCircleClick, a null
			// circle goes as a null reference and KeepAlive holds the wrapper until the call ends.
			try {
				var __args = stackalloc JniArgumentValue [1];
				__args [0] = new JniArgumentValue ((@object == null) ? IntPtr.Zero : ((global::Java.Lang.Object) @object).Handle);
				const string __id = "removeObjectFromMap.(Lcom/google/android/gms/maps/model/Circle;)V";
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
			} finally {
				global::System.GC.KeepAlive (@object);
			}
		}

		// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager']/constructor[@name='CircleManager' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.GoogleMap']]"
		[Register (".ctor", "(Lcom/google/android/gms/maps/GoogleMap;)V", "")]
		public unsafe CircleManager (global::Android.Gms.Maps.GoogleMap map) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A handle already exists when the runtime is building this wrapper for a Java object
			// made on the Java side; making a second Java instance would orphan one, so
			// construction stops here.
			if (Handle != IntPtr.Zero)
				return;

			// Creation is split in two steps. StartCreateInstance makes the Java object for
			// this.GetType(), so a managed subclass gets its own Java counterpart. SetHandle binds
			// it to this wrapper, and FinishCreateInstance then runs the GoogleMap constructor
			// against this wrapper.
			try {
				var __args = stackalloc JniArgumentValue [1];
				// A null map is passed as a null Java reference; what the Java constructor does
				// with it is up to the Java side.
				__args [0] = new JniArgumentValue ((map == null) ? IntPtr.Zero : ((global::Java.Lang.Object) map).Handle);
				var __r = _members.InstanceMethods.StartCreateInstance ("(Lcom/google/android/gms/maps/GoogleMap;)V", this.GetType (), __args);
				SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
				_members.InstanceMethods.FinishCreateInstance ("(Lcom/google/android/gms/maps/GoogleMap;)V", this, __args);
			} finally {
				// Keeps the managed map wrapper alive until construction finishes, so its handle
				// stays valid for the Java constructor.
				global::System.GC.KeepAlive (map);
			}
		}

		/// <summary>
		/// Ties the Java class name to the managed type. class_ref, JniPeerMembers, the threshold
		/// properties and every invocation above use this one instance.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/collections/CircleManager", typeof (CircleManager));

		// Metadata.xml XPath class reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']"
		[global::Android.Runtime.Register ("com/google/maps/android/collections/CircleManager$Collection", DoNotGenerateAcw = true)]
		public class Collection : global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection
		{
			/// <summary>
			/// Same as the outer class_ref, but for the nested Java class CircleManager$Collection.
			/// </summary>
			internal static new IntPtr class_ref {
				get {
					return _members.JniPeerType.PeerReference.Handle;
				}
			}

			/// <summary>
			/// Makes calls issued by this type resolve methods on CircleManager$Collection and not
			/// on the base collection class.
			/// </summary>
			[DebuggerBrowsable (DebuggerBrowsableState.Never)]
			[EditorBrowsable (EditorBrowsableState.Advanced)]
			public override global::Java.Interop.JniPeerMembers JniPeerMembers {
				get { return _members; }
			}

			/// <summary>
			/// Reports the Java class and managed type for this nested binding layer, both taken
			/// from the nested _members table.
			/// </summary>
			[DebuggerBrowsable (DebuggerBrowsableState.Never)]
			[EditorBrowsable (EditorBrowsableState.Advanced)]
			protected override IntPtr ThresholdClass {
				get { return _members.JniPeerType.PeerReference.Handle; }
			}

			[DebuggerBrowsable (DebuggerBrowsableState.Never)]
			[EditorBrowsable (EditorBrowsableState.Advanced)]
			protected override global::System.Type ThresholdType {
				get { return _members.ManagedPeerType; }
			}

			/// <summary>
			/// Wraps an existing Java collection object, with transfer telling whether this wrapper
			/// takes over the reference.
			/// </summary>
			protected Collection (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer) {}

			// Metadata.xml XPath constructor reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/constructor[@name='CircleManager.Collection' and count(parameter)=0]"
			[Register (".ctor", "(Lcom/google/maps/android/collections/CircleManager;)V", "")]
			public unsafe Collection (global::Android.Gms.Maps.Utils.Collections.CircleManager __self) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
			{
				// The constructor of a Java inner class takes its outer instance as the first
				// parameter, so the signature is built from the JNI name of the declaring type.
				// For Collection itself the declaring type is CircleManager, which gives
				// "(Lcom/google/maps/android/collections/CircleManager;)V".
				string __signature = "(L" + global::Android.Runtime.JNIEnv.GetJniName (GetType ().DeclaringType) + ";)V";

				// Skips creation when the runtime is only making a managed peer for a Java
				// collection that already exists.
				if (Handle != IntPtr.Zero)
					return;

				try {
					var __args = stackalloc JniArgumentValue [1];
					// The owning manager is passed as the outer instance; a null manager becomes a
					// null reference.
					__args [0] = new JniArgumentValue ((__self == null) ? IntPtr.Zero : __self.Handle);
					// Same two-step creation as the CircleManager constructor, but with the
					// signature computed at run time.
					var __r = _members.InstanceMethods.StartCreateInstance (__signature, this.GetType (), __args);
					SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
					_members.InstanceMethods.FinishCreateInstance (__signature, this, __args);
				} finally {
					// Holds the owning manager wrapper until the Java constructor has finished
					// with its handle.
					global::System.GC.KeepAlive (__self);
				}
			}

			/// <summary>
			/// Cache for the delegate behind the Circles getter.
			/// </summary>
			static Delegate? cb_getCircles;
#pragma warning disable 0169
			static Delegate GetGetCirclesHandler ()
			{
				if (cb_getCircles == null)
					cb_getCircles = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetCircles);
				return cb_getCircles;
			}

			/// <summary>
			/// Java-side entry for getCircles. The managed collection that a getter override
			/// returns is turned into a Java collection local reference for the caller.
			/// </summary>
			static IntPtr n_GetCircles (IntPtr jnienv, IntPtr native__this)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				return global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.Circle>.ToLocalJniHandle (__this.Circles);
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='getCircles' and count(parameter)=0]"
			public virtual unsafe global::System.Collections.Generic.ICollection<global::Android.Gms.Maps.Model.Circle> Circles {
				// The Register attribute sits on the getter, since the Java method is getCircles
				// and the managed side exposes it as a property.
				[Register ("getCircles", "()Ljava/util/Collection;", "GetGetCirclesHandler")]
				get {
					const string __id = "getCircles.()Ljava/util/Collection;";
					// No arguments; the call returns a java.util.Collection reference.
					var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
					// Wraps the returned Java collection as ICollection<Circle> and takes over its
					// local reference.
					return global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.Circle>.FromJniHandle (__rm.Handle, JniHandleOwnership.TransferLocalRef);
				}
			}

			/// <summary>
			/// Cache for the delegate behind the single-argument AddAll.
			/// </summary>
			static Delegate? cb_addAll_Ljava_util_Collection_;
#pragma warning disable 0169
			static Delegate GetAddAll_Ljava_util_Collection_Handler ()
			{
				if (cb_addAll_Ljava_util_Collection_ == null)
					cb_addAll_Ljava_util_Collection_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_AddAll_Ljava_util_Collection_);
				return cb_addAll_Ljava_util_Collection_;
			}

			/// <summary>
			/// Java-side entry for addAll(Collection): the incoming Java collection is wrapped
			/// without ownership before the managed override gets it.
			/// </summary>
			static void n_AddAll_Ljava_util_Collection_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.CircleOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
				__this.AddAll (opts);
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='addAll' and count(parameter)=1 and parameter[1][@type='java.util.Collection']]"
			[Register ("addAll", "(Ljava/util/Collection;)V", "GetAddAll_Ljava_util_Collection_Handler")]
			public virtual unsafe void AddAll (global::System.Collections.Generic.ICollection<global::Android.Gms.Maps.Model.CircleOptions> opts)
			{
				// Turns the managed option collection into a Java collection reference for the
				// call; the finally block deletes that local reference.
				IntPtr native_opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.CircleOptions>.ToLocalJniHandle (opts);
				try {
					var __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue (native_opts);
					const string __id = "addAll.(Ljava/util/Collection;)V";
					// Hands the whole collection to Java in one call; each option goes into a
					// circle on the Java side.
					_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
				} finally {
					// The local reference is deleted first, then KeepAlive keeps opts reachable up
					// to the end of the method, so it lasts through the whole Java call.
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_opts);
					global::System.GC.KeepAlive (opts);
				}
			}

			/// <summary>
			/// Cache for the delegate behind the AddAll overload that also takes a visibility flag.
			/// </summary>
			static Delegate? cb_addAll_Ljava_util_Collection_Z;
#pragma warning disable 0169
			static Delegate GetAddAll_Ljava_util_Collection_ZHandler ()
			{
				if (cb_addAll_Ljava_util_Collection_Z == null)
					cb_addAll_Ljava_util_Collection_Z = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPLZ_V) n_AddAll_Ljava_util_Collection_Z);
				return cb_addAll_Ljava_util_Collection_Z;
			}

			/// <summary>
			/// Java-side entry for addAll(Collection, boolean); the boolean is passed to the
			/// managed override unchanged.
			/// </summary>
			static void n_AddAll_Ljava_util_Collection_Z (IntPtr jnienv, IntPtr native__this, IntPtr native_opts, bool defaultVisible)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.CircleOptions>.FromJniHandle (native_opts, JniHandleOwnership.DoNotTransfer);
				__this.AddAll (opts, defaultVisible);
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='addAll' and count(parameter)=2 and parameter[1][@type='java.util.Collection'] and parameter[2][@type='boolean']]"
			[Register ("addAll", "(Ljava/util/Collection;Z)V", "GetAddAll_Ljava_util_Collection_ZHandler")]
			public virtual unsafe void AddAll (global::System.Collections.Generic.ICollection<global::Android.Gms.Maps.Model.CircleOptions> opts, bool defaultVisible)
			{
				// Same conversion and cleanup as the single-argument AddAll, plus a second
				// argument slot.
				IntPtr native_opts = global::Android.Runtime.JavaCollection<global::Android.Gms.Maps.Model.CircleOptions>.ToLocalJniHandle (opts);
				try {
					var __args = stackalloc JniArgumentValue [2];
					__args [0] = new JniArgumentValue (native_opts);
					// Passed as a JNI boolean, matching the Z in the signature below.
					__args [1] = new JniArgumentValue (defaultVisible);
					const string __id = "addAll.(Ljava/util/Collection;Z)V";
					_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
				} finally {
					global::Android.Runtime.JNIEnv.DeleteLocalRef (native_opts);
					global::System.GC.KeepAlive (opts);
				}
			}

			/// <summary>
			/// Cache for the delegate behind AddCircle.
			/// </summary>
			static Delegate? cb_addCircle_Lcom_google_android_gms_maps_model_CircleOptions_;
#pragma warning disable 0169
			static Delegate GetAddCircle_Lcom_google_android_gms_maps_model_CircleOptions_Handler ()
			{
				if (cb_addCircle_Lcom_google_android_gms_maps_model_CircleOptions_ == null)
					cb_addCircle_Lcom_google_android_gms_maps_model_CircleOptions_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_AddCircle_Lcom_google_android_gms_maps_model_CircleOptions_);
				return cb_addCircle_Lcom_google_android_gms_maps_model_CircleOptions_;
			}

			/// <summary>
			/// Java-side entry for addCircle; the circle returned by the managed override goes back
			/// as a new local reference.
			/// </summary>
			static IntPtr n_AddCircle_Lcom_google_android_gms_maps_model_CircleOptions_ (IntPtr jnienv, IntPtr native__this, IntPtr native_opts)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var opts = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.CircleOptions> (native_opts, JniHandleOwnership.DoNotTransfer)!;
				var __ret = JNIEnv.ToLocalJniHandle (__this.AddCircle (opts));
				return __ret;
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='addCircle' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.CircleOptions']]"
			[Register ("addCircle", "(Lcom/google/android/gms/maps/model/CircleOptions;)Lcom/google/android/gms/maps/model/Circle;", "GetAddCircle_Lcom_google_android_gms_maps_model_CircleOptions_Handler")]
			public virtual unsafe global::Android.Gms.Maps.Model.Circle AddCircle (global::Android.Gms.Maps.Model.CircleOptions opts)
			{
				// Creates one circle from one options object and returns the Java circle wrapped
				// as a managed Circle.
				try {
					var __args = stackalloc JniArgumentValue [1];
					// A null options object is passed as a null reference; the outcome is decided
					// on the Java side.
					__args [0] = new JniArgumentValue ((opts == null) ? IntPtr.Zero : ((global::Java.Lang.Object) opts).Handle);
					const string __id = "addCircle.(Lcom/google/android/gms/maps/model/CircleOptions;)Lcom/google/android/gms/maps/model/Circle;";
					var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, __args);
					// The wrapper takes over the returned local reference.
					return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.Circle> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
				} finally {
					global::System.GC.KeepAlive (opts);
				}
			}

			/// <summary>
			/// Cache for the delegate behind HideAll.
			/// </summary>
			static Delegate? cb_hideAll;
#pragma warning disable 0169
			static Delegate GetHideAllHandler ()
			{
				if (cb_hideAll == null)
					cb_hideAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_HideAll);
				return cb_hideAll;
			}

			/// <summary>
			/// Java-side entry for hideAll, dispatching to a managed override.
			/// </summary>
			static void n_HideAll (IntPtr jnienv, IntPtr native__this)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				__this.HideAll ();
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='hideAll' and count(parameter)=0]"
			[Register ("hideAll", "()V", "GetHideAllHandler")]
			public virtual unsafe void HideAll ()
			{
				// No arguments, so a null argument pointer is passed below.
				const string __id = "hideAll.()V";
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
			}

			/// <summary>
			/// Cache for the delegate behind Remove.
			/// </summary>
			static Delegate? cb_remove_Lcom_google_android_gms_maps_model_Circle_;
#pragma warning disable 0169
			static Delegate GetRemove_Lcom_google_android_gms_maps_model_Circle_Handler ()
			{
				if (cb_remove_Lcom_google_android_gms_maps_model_Circle_ == null)
					cb_remove_Lcom_google_android_gms_maps_model_Circle_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_Z) n_Remove_Lcom_google_android_gms_maps_model_Circle_);
				return cb_remove_Lcom_google_android_gms_maps_model_Circle_;
			}

			/// <summary>
			/// Java-side entry for remove. The managed override's bool is returned to Java as the
			/// method's boolean result.
			/// </summary>
			static bool n_Remove_Lcom_google_android_gms_maps_model_Circle_ (IntPtr jnienv, IntPtr native__this, IntPtr native_circle)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var circle = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Model.Circle> (native_circle, JniHandleOwnership.DoNotTransfer)!;
				bool __ret = __this.Remove (circle);
				return __ret;
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='remove' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.model.Circle']]"
			[Register ("remove", "(Lcom/google/android/gms/maps/model/Circle;)Z", "GetRemove_Lcom_google_android_gms_maps_model_Circle_Handler")]
			public virtual unsafe bool Remove (global::Android.Gms.Maps.Model.Circle circle)
			{
				// Asks the Java collection to remove one circle and returns Java's boolean result
				// as it is; what true or false means is set by the Java method.
				try {
					var __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue ((circle == null) ? IntPtr.Zero : ((global::Java.Lang.Object) circle).Handle);
					const string __id = "remove.(Lcom/google/android/gms/maps/model/Circle;)Z";
					bool __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, __args);
					return __rm;
				} finally {
					global::System.GC.KeepAlive (circle);
				}
			}

			/// <summary>
			/// Cache for the delegate behind SetOnCircleClickListener.
			/// </summary>
			static Delegate? cb_setOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_;
#pragma warning disable 0169
			static Delegate GetSetOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_Handler ()
			{
				if (cb_setOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_ == null)
					cb_setOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_);
				return cb_setOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_;
			}

			/// <summary>
			/// Java-side entry for setOnCircleClickListener; the Java listener is wrapped as the
			/// managed interface before dispatch.
			/// </summary>
			static void n_SetOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_circleClickListener)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				var circleClickListener = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.GoogleMap.IOnCircleClickListener> (native_circleClickListener, JniHandleOwnership.DoNotTransfer)!;
				__this.SetOnCircleClickListener (circleClickListener);
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='setOnCircleClickListener' and count(parameter)=1 and parameter[1][@type='com.google.android.gms.maps.GoogleMap.OnCircleClickListener']]"
			[Register ("setOnCircleClickListener", "(Lcom/google/android/gms/maps/GoogleMap$OnCircleClickListener;)V", "GetSetOnCircleClickListener_Lcom_google_android_gms_maps_GoogleMap_OnCircleClickListener_Handler")]
			public virtual unsafe void SetOnCircleClickListener (global::Android.Gms.Maps.GoogleMap.IOnCircleClickListener circleClickListener)
			{
				// Passes the listener to the Java collection; the cast below requires any non-null
				// listener to derive from Java.Lang.Object, or it throws InvalidCastException
				// before Java is called.
				try {
					var __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue ((circleClickListener == null) ? IntPtr.Zero : ((global::Java.Lang.Object) circleClickListener).Handle);
					const string __id = "setOnCircleClickListener.(Lcom/google/android/gms/maps/GoogleMap$OnCircleClickListener;)V";
					_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
				} finally {
					// Keeps the listener wrapper reachable until Java has its reference.
					global::System.GC.KeepAlive (circleClickListener);
				}
			}

			/// <summary>
			/// Cache for the delegate behind ShowAll.
			/// </summary>
			static Delegate? cb_showAll;
#pragma warning disable 0169
			static Delegate GetShowAllHandler ()
			{
				if (cb_showAll == null)
					cb_showAll = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_ShowAll);
				return cb_showAll;
			}

			/// <summary>
			/// Java-side entry for showAll, dispatching to a managed override.
			/// </summary>
			static void n_ShowAll (IntPtr jnienv, IntPtr native__this)
			{
				global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.CircleManager.Collection> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				__this.ShowAll ();
			}
#pragma warning restore 0169

			// Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.collections']/class[@name='CircleManager.Collection']/method[@name='showAll' and count(parameter)=0]"
			[Register ("showAll", "()V", "GetShowAllHandler")]
			public virtual unsafe void ShowAll ()
			{
				// No arguments; the counterpart of HideAll.
				const string __id = "showAll.()V";
				_members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, null);
			}

			/// <summary>
			/// Member table for the nested Java class; it is kept apart from the outer _members so
			/// that method keys resolve against CircleManager$Collection.
			/// </summary>
			static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/collections/CircleManager$Collection", typeof (Collection));
		}
	}
}
