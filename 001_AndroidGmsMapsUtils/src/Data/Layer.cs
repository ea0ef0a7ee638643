/*
 * Presents the Java class com/google/maps/android/data/Layer to C# as an abstract managed peer.
 * Calls flow in two directions. Going out, each property or method packs its arguments into JNI
 * values and invokes the Java member through the shared static _members table, using a
 * "name.signature" key. Coming in, a static n_ callback, reached through a lazily cached delegate,
 * finds the managed peer and runs the C# member, so a subclass override is what Java sees. Feature
 * clicks reach C# code in one of two ways: through the IOnFeatureClickListener interface, or
 * through the FeatureClick event, which installs one implementor object and keeps only a weak
 * reference to it.
 */
using System;
using Android.Runtime;
using Java.Interop;
using Java.Lang;

namespace Android.Gms.Maps.Utils.Data
{
  /// <summary>
  /// Ties this abstract class to its Java type name. DoNotGenerateAcw says the Java class already
  /// exists, so no Java callable wrapper is produced for Layer itself.
  /// </summary>
  [global::Android.Runtime.RegisterAttribute("com/google/maps/android/data/Layer", DoNotGenerateAcw = true)]
  public abstract class Layer : global::Java.Lang.Object
  {
    /// <summary>
    /// The third Register argument names the invoker type. The runtime uses it to wrap a Java
    /// object that implements OnFeatureClickListener but has no C# peer of its own.
    /// </summary>
    [global::Android.Runtime.RegisterAttribute("com/google/maps/android/data/Layer$OnFeatureClickListener", "", "Android.Gms.Maps.Utils.Data.Layer/IOnFeatureClickListenerInvoker")]
    public interface IOnFeatureClickListener : global::Android.Runtime.IJavaObject, global::System.IDisposable, global::Java.Interop.IJavaPeerable {
      /// <summary>
      /// The connector string gives the handler factory and the type and assembly that hold it.
      /// When the runtime registers native methods for onFeatureClick, it calls that factory on the
      /// invoker.
      /// </summary>
      [global::Android.Runtime.RegisterAttribute("onFeatureClick", "(Lcom/google/maps/android/data/Feature;)V", "GetOnFeatureClick_Lcom_google_maps_android_data_Feature_Handler:Android.Gms.Maps.Utils.Data.Layer/IOnFeatureClickListenerInvoker, Android.Maps.Utils")]
      void OnFeatureClick (Feature p0);
    }
    /// <summary>
    /// Lets C# call into a Java object that implements the listener interface, for example one
    /// passed back from Java through n_SetOnFeatureClickListener.
    /// </summary>
    [global::Android.Runtime.RegisterAttribute("com/google/maps/android/data/Layer$OnFeatureClickListener", DoNotGenerateAcw = true)]
    internal class IOnFeatureClickListenerInvoker : global::Java.Lang.Object, IOnFeatureClickListener {
      /// <summary>
      /// Handle of the interface's own Java class, used by Validate for the type check. It is
      /// separate from the instance field class_ref, which holds the concrete class of the wrapped
      /// object.
      /// </summary>
      static IntPtr java_class_ref {
        get {
          return _members.JniPeerType.PeerReference.Handle;
        }
      }

      /// <summary>
      /// Hands the base class the interface's member table, so any lookups by the base resolve
      /// against the listener interface rather than against Layer.
      /// </summary>
      public override global::Java.Interop.JniPeerMembers JniPeerMembers {
        get { return _members; }
      }

      /// <summary>
      /// Inside the invoker, class_ref names the instance field below, which hides the outer static
      /// Layer.class_ref. The threshold is therefore the wrapped object's concrete class.
      /// </summary>
      protected override IntPtr ThresholdClass {
        get { return class_ref; }
      }

      protected override global::System.Type ThresholdType {
        get { return _members.ManagedPeerType; }
      }

      /// <summary>
      /// A JNI global reference to the runtime class of the wrapped object, owned by this invoker
      /// and released in Dispose. It is global because a local reference would stop being valid
      /// once the JNI frame that created it returns.
      /// </summary>
      IntPtr class_ref;

      /// <summary>
      /// Returns the managed peer for handle, reusing one that already exists. transfer tells the
      /// runtime whether it now owns the JNI reference.
      /// </summary>
      public static Layer.IOnFeatureClickListener GetObject (IntPtr handle, JniHandleOwnership transfer)
      {
        return global::Java.Lang.Object.GetObject<Layer.IOnFeatureClickListener> (handle, transfer);
      }

      /// <summary>
      /// Runs inside the base constructor call, so a handle of the wrong Java type throws before
      /// any wrapper takes ownership of it.
      /// </summary>
      static IntPtr Validate (IntPtr handle)
      {
        // For example, a handle to a plain java.lang.String would fail this check. The message
        // then names java.lang.String as the source type and the listener interface as the target.
        if (!JNIEnv.IsInstanceOf (handle, java_class_ref))
          throw new InvalidCastException (string.Format ("Unable to convert instance of type '{0}' to type '{1}'.",
              JNIEnv.GetClassNameFromInstance (handle), "com.google.maps.android.data.Layer.OnFeatureClickListener"));
        return handle;
      }

      /// <summary>
      /// Releases the global class reference before the base disposes the object handle itself.
      /// </summary>
      protected override void Dispose (bool disposing)
      {
        // Guards against deleting twice: the field is zeroed below, so a second Dispose sees
        // IntPtr.Zero and skips the delete.
        if (this.class_ref != IntPtr.Zero)
          JNIEnv.DeleteGlobalRef (this.class_ref);
        this.class_ref = IntPtr.Zero;
        base.Dispose (disposing);
      }

      /// <summary>
      /// Validate(handle) is evaluated before the base constructor runs, so Handle below is always
      /// an instance of the listener interface.
      /// </summary>
      public IOnFeatureClickListenerInvoker (IntPtr handle, JniHandleOwnership transfer) : base (Validate (handle), transfer)
      {
        // GetObjectClass returns a local reference to the object's actual class. That class can be
        // a subclass or implementing class, not only the interface.
        IntPtr local_ref = JNIEnv.GetObjectClass (base.Handle);
        // Promoted to a global reference so the class handle stays valid across later JNI calls
        // made from other frames or threads.
        this.class_ref = JNIEnv.NewGlobalRef (local_ref);
        // The local reference is no longer needed once the global copy exists. Deleting it frees
        // its slot in the JNI local reference table.
        JNIEnv.DeleteLocalRef (local_ref);
      }

      /// <summary>
      /// Cached so the delegate is built once. Keeping it in a static field also keeps it reachable
      /// for as long as Java may call through it.
      /// </summary>
      static Delegate cb_onFeatureClick_Lcom_google_maps_android_data_Feature_;
#pragma warning disable 0169
      /// <summary>
      /// The handler factory named in the Register attribute on the interface method.
      /// JNINativeWrapper.CreateDelegate wraps the static callback so it can be registered as the
      /// native body of onFeatureClick.
      /// </summary>
      static Delegate GetOnFeatureClick_Lcom_google_maps_android_data_Feature_Handler ()
      {
        // Lazy creation: the first call builds the delegate and later calls return the same
        // instance.
        if (cb_onFeatureClick_Lcom_google_maps_android_data_Feature_ == null)
          cb_onFeatureClick_Lcom_google_maps_android_data_Feature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnFeatureClick_Lcom_google_maps_android_data_Feature_);
        return cb_onFeatureClick_Lcom_google_maps_android_data_Feature_;
      }

      /// <summary>
      /// Entry point when Java calls onFeatureClick on a Java object backed by a C# implementation.
      /// It maps both raw handles to managed objects and dispatches through the interface.
      /// </summary>
      static void n_OnFeatureClick_Lcom_google_maps_android_data_Feature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
      {
        // DoNotTransfer because the references arrive as arguments of the current JNI call and
        // remain owned by that call.
        Layer.IOnFeatureClickListener __this = global::Java.Lang.Object.GetObject<Layer.IOnFeatureClickListener> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        // p0 is null when Java passed null; the interface method then receives null.
        Feature p0 = global::Java.Lang.Object.GetObject<Feature> (native_p0, JniHandleOwnership.DoNotTransfer);
        __this.OnFeatureClick (p0);
      }
#pragma warning restore 0169

      /// <summary>
      /// Per-instance cache of the Java method ID. IntPtr.Zero means it has not been looked up yet,
      /// so each invoker pays the GetMethodID cost only on its first OnFeatureClick.
      /// </summary>
      IntPtr id_onFeatureClick_Lcom_google_maps_android_data_Feature_;
      public unsafe void OnFeatureClick (Feature p0)
      {
        // The lookup uses class_ref, the concrete class of this object, so the ID resolves against
        // the implementation Java will actually dispatch to.
        if (id_onFeatureClick_Lcom_google_maps_android_data_Feature_ == IntPtr.Zero)
          id_onFeatureClick_Lcom_google_maps_android_data_Feature_ = JNIEnv.GetMethodID (class_ref, "onFeatureClick", "(Lcom/google/maps/android/data/Feature;)V");
        // One slot for the single Feature argument, on the stack so no heap allocation or pinning
        // is needed for the call.
        JValue* __args = stackalloc JValue [1];
        // A null Feature is sent as IntPtr.Zero, which Java receives as null.
        __args [0] = new JValue (p0 == null ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
        // Calls the Java implementation on the wrapped object using the cached method ID.
        JNIEnv.CallVoidMethod (Handle, id_onFeatureClick_Lcom_google_maps_android_data_Feature_, __args);
      }

      /// <summary>
      /// Member table for the listener interface, keyed by its JNI name and owned by the invoker
      /// type.
      /// </summary>
      static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/Layer$OnFeatureClickListener", typeof (IOnFeatureClickListenerInvoker));
    }

    /// <summary>
    /// Shared by every Layer instance and every member below. Each InstanceMethods call passes a
    /// "name.signature" string, which the table uses to find the Java method ID.
    /// </summary>
    private static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/data/Layer", typeof (Layer));
    /// <summary>
    /// Handle of the Java class Layer, taken from the member table rather than kept as a separate
    /// JNI reference.
    /// </summary>
    internal static IntPtr class_ref {
      get {
        return _members.JniPeerType.PeerReference.Handle;
      }
    }

    public override global::Java.Interop.JniPeerMembers JniPeerMembers {
      get {
        return _members;
      }
    }

    /// <summary>
    /// Tells the base Java.Lang.Object which Java class and managed type this binding stops at.
    /// This matters when a managed subclass is involved.
    /// </summary>
    protected override IntPtr ThresholdClass {
      get { return _members.JniPeerType.PeerReference.Handle; }
    }

    protected override global::System.Type ThresholdType {
      get { return _members.ManagedPeerType; }
    }

    /// <summary>
    /// Used when wrapping a Java instance that already exists. transfer says whether this peer
    /// takes over javaReference or leaves it with the caller.
    /// </summary>
    protected Layer (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
    {
    }

    /// <summary>
    /// Starts with a zero handle and then creates the Java object itself, unless a handle was
    /// already set before this body ran.
    /// </summary>
    [Register (".ctor", "()V", "")]
    public unsafe Layer () : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
    {
      const string __id = "()V";

      // A non-zero Handle means the Java object already exists, for example when Java created it
      // and the runtime is activating the managed peer. Creating a second Java object here would
      // orphan the first.
      if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
        return;

      // Passing GetType() rather than typeof(Layer) makes the new Java object match the concrete
      // C# subclass. Because Layer is abstract, the type here is always a subclass.
      var __r = _members.InstanceMethods.StartCreateInstance (__id, ((object) this).GetType (), null);
      // The peer takes over the new local reference instead of leaving it to leak in the current
      // JNI frame.
      SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
      // Runs the Java no-argument constructor ("()V") on the object whose handle is now set.
      _members.InstanceMethods.FinishCreateInstance (__id, this, null);
    }

     /// <summary>
     /// Carries the clicked Feature to FeatureClick handlers. P0 is set once in the constructor and
     /// cannot be reassigned from outside.
     /// </summary>
     public class FeatureClickEventArgs : EventArgs
            {
                public FeatureClickEventArgs (Feature p0)
                {
                   P0 = p0;
                }
                 public Feature P0 {get; private set;}
            }
          /// <summary>
          /// Points to the implementor currently installed on the Java side. It is weak so the
          /// Layer does not itself keep the implementor alive, and an empty or collected target
          /// makes the next add create a new one.
          /// </summary>
          global::System.WeakReference weak_implementor_SetOnFeatureClickListener;

            /// <summary>
            /// A C# event layered over the single Java listener slot. The first add installs an
            /// implementor through SetOnFeatureClickListener; later adds only attach to the
            /// implementor's Handler.
            /// </summary>
            public event EventHandler<FeatureClickEventArgs> FeatureClick {
                add {
                    // EventHelper reuses the live implementor from the weak reference or builds
                    // one with the factory and passes it to SetOnFeatureClickListener, then runs
                    // the lambda that attaches value.
                    global::Java.Interop.EventHelper.AddEventHandler<global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener, global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListenerImplementor>(
                            ref weak_implementor_SetOnFeatureClickListener,
                            __CreateIOnFeatureClickListenerImplementor,
                            SetOnFeatureClickListener,
                            __h => __h.Handler += value);
                }
                // The removal side mirrors the add: it detaches value and clears the Java listener
                // when __IsEmpty reports no handlers left.
                remove {
                    // Once the last handler is gone, SetOnFeatureClickListener(null) is called so
                    // Java no longer calls into an implementor that has no subscribers.
                    global::Java.Interop.EventHelper.RemoveEventHandler<global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener, global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListenerImplementor>(
                            ref weak_implementor_SetOnFeatureClickListener,
                            global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListenerImplementor.__IsEmpty,
                            __v => SetOnFeatureClickListener (null),
                            __h => __h.Handler -= value);
                }
            }

            /// <summary>
            /// Passes this as the sender, so FeatureClick handlers receive the Layer that raised
            /// the click.
            /// </summary>
            IOnFeatureClickListenerImplementor __CreateIOnFeatureClickListenerImplementor ()
            {
                return new IOnFeatureClickListenerImplementor (this);
            }

            /// <summary>
            /// Names the Java class that backs this implementor. Java calls onFeatureClick on that
            /// class, and the call reaches OnFeatureClick below.
            /// </summary>
            [Register ("mono/com/google/maps/android/data/Layer_OnFeatureClickListenerImplementor")]
            internal sealed class IOnFeatureClickListenerImplementor : global::Java.Lang.Object, IOnFeatureClickListener {

                /// <summary>
                /// The object reported as sender in every FeatureClickEventArgs raised by this
                /// implementor.
                /// </summary>
                object sender;
                /// <summary>
                /// The base constructor call creates the Java side first, and the peer takes
                /// ownership of the returned local reference. FinishCreateInstance then runs the
                /// Java "()V" constructor on it.
                /// </summary>
                public IOnFeatureClickListenerImplementor (object sender) : base (
                        global::Android.Runtime.JNIEnv.StartCreateInstance ("mono/com/google/maps/android/data/Layer_OnFeatureClickListenerImplementor", "()V"),
                        JniHandleOwnership.TransferLocalRef)
                {
                    // Runs the Java constructor only after the managed peer holds the handle, so
                    // the Java object and this wrapper are already linked when it runs.
                    global::Android.Runtime.JNIEnv.FinishCreateInstance (((global::Java.Lang.Object) this).Handle, "()V");
                    this.sender = sender;
                }
              /// <summary>
              /// Holds the combined delegate of all subscribers, and becomes null again when the
              /// last one is removed.
              /// </summary>
              public     EventHandler<Layer.FeatureClickEventArgs> Handler;
                
                public void OnFeatureClick (Feature p0)
                {
                      // Copying to a local first means a handler removed on another thread between
                      // the null check and the call cannot turn the invocation into a null call.
                      var __h = Handler;
                      if (__h != null)
                          __h (sender, new FeatureClickEventArgs (p0));
                }
                /// <summary>
                /// Tells EventHelper when to clear the Java listener. For example, after adding h1
                /// and h2, removing h1 leaves h2 so this returns false; removing h2 makes Handler
                /// null and this returns true.
                /// </summary>
                internal static bool __IsEmpty (IOnFeatureClickListenerImplementor value)
                {
                  return value.Handler == null;
                }
            }
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='addFeature' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.Feature']]"
      [Register ("addFeature", "(Lcom/google/maps/android/data/Feature;)V", "GetAddFeature_Lcom_google_maps_android_data_Feature_Handler")]
      protected unsafe virtual void AddFeature (global::Android.Gms.Maps.Utils.Data.Feature feature)
      {
       
            // try/finally keeps the managed wrapper alive through the call even if the Java call
            // throws.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                // A null feature is passed to Java as a null reference.
                __args [0] = new JniArgumentValue (feature == null ? IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
                // InvokeVirtualVoidMethod picks virtual or non-virtual dispatch from the runtime
                // type of this. A C# override that calls base therefore reaches the Java
                // implementation rather than itself.
                _members.InstanceMethods.InvokeVirtualVoidMethod ("addFeature.(Lcom/google/maps/android/data/Feature;)V", this, __args);
            } finally {
                // Without KeepAlive, feature could be collected and its handle released while Java
                // is still using the argument.
                global::System.GC.KeepAlive (feature);
            }
      }

      /// <summary>
      /// Delegate cache for the addFeature callback; it is built on first request and kept for the
      /// process lifetime.
      /// </summary>
      static Delegate cb_addFeature_Lcom_google_maps_android_data_Feature_;
#pragma warning disable 0169
      /// <summary>
      /// Factory named in AddFeature's Register attribute. The runtime uses it when Java needs the
      /// native body of addFeature for a managed subclass.
      /// </summary>
      static Delegate GetAddFeature_Lcom_google_maps_android_data_Feature_Handler ()
      {
        if (cb_addFeature_Lcom_google_maps_android_data_Feature_ == null)
          cb_addFeature_Lcom_google_maps_android_data_Feature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_AddFeature_Lcom_google_maps_android_data_Feature_);
        return cb_addFeature_Lcom_google_maps_android_data_Feature_;
      }

      /// <summary>
      /// Java to C# path for addFeature: the Java receiver and argument are mapped to their managed
      /// peers, and the possibly overridden C# method runs.
      /// </summary>
      static void n_AddFeature_Lcom_google_maps_android_data_Feature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_feature)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        // A null native_feature arrives as a null feature, which then goes on to AddFeature.
        global::Android.Gms.Maps.Utils.Data.Feature? feature = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (native_feature, JniHandleOwnership.DoNotTransfer);
        __this.AddFeature (feature);
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='addGeoJsonToMap' and count(parameter)=0]"
      [Register ("addGeoJsonToMap", "()V", "GetAddGeoJsonToMapHandler")]
      protected unsafe virtual void AddGeoJsonToMap ()
      {
       
            // No arguments, so null is passed in place of an argument array.
            _members.InstanceMethods.InvokeVirtualVoidMethod ("addGeoJsonToMap.()V", this, null);
      }

      /// <summary>
      /// Same lazy delegate cache pattern as above, here for the parameterless addGeoJsonToMap
      /// callback.
      /// </summary>
      static Delegate cb_addGeoJsonToMap;
#pragma warning disable 0169
      static Delegate GetAddGeoJsonToMapHandler ()
      {
        if (cb_addGeoJsonToMap == null)
          cb_addGeoJsonToMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_AddGeoJsonToMap);
        return cb_addGeoJsonToMap;
      }

      static void n_AddGeoJsonToMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        __this.AddGeoJsonToMap ();
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='addKMLToMap' and count(parameter)=0]"
      [Register ("addKMLToMap", "()V", "GetAddKMLToMapHandler")]
      protected unsafe virtual void AddKMLToMap ()
      {
       
            // Forwards to the Java addKMLToMap with no arguments; an override can call base to
            // reach the Java behavior.
            _members.InstanceMethods.InvokeVirtualVoidMethod ("addKMLToMap.()V", this, null);
      }

      static Delegate cb_addKMLToMap;
#pragma warning disable 0169
      static Delegate GetAddKMLToMapHandler ()
      {
        if (cb_addKMLToMap == null)
          cb_addKMLToMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_AddKMLToMap);
        return cb_addKMLToMap;
      }

      static void n_AddKMLToMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        __this.AddKMLToMap ();
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='addLayerToMap' and count(parameter)=0]"
      [Register ("addLayerToMap", "()V", "GetAddLayerToMapHandler")]
      public abstract void AddLayerToMap ();

      /// <summary>
      /// AddLayerToMap is abstract, so every concrete subclass must supply it. Java calls to
      /// addLayerToMap reach that override through n_AddLayerToMap, and there is no Java base
      /// implementation to call from C#.
      /// </summary>
      static Delegate cb_addLayerToMap;
#pragma warning disable 0169
      static Delegate GetAddLayerToMapHandler ()
      {
        if (cb_addLayerToMap == null)
          cb_addLayerToMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_AddLayerToMap);
        return cb_addLayerToMap;
      }

      /// <summary>
      /// Dispatches straight to the subclass override, because Layer itself has no body for this
      /// method.
      /// </summary>
      static void n_AddLayerToMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        __this.AddLayerToMap ();
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getContainerFeature' and count(parameter)=1 and parameter[1][@type='java.lang.Object']]"
      [Register ("getContainerFeature", "(Ljava/lang/Object;)Lcom/google/maps/android/data/Feature;", "GetGetContainerFeature_Ljava_lang_Object_Handler")]
      public virtual unsafe global::Android.Gms.Maps.Utils.Data.Feature? GetContainerFeature (global::Java.Lang.Object? mapObject)
      {
         
            // Looks up the container feature for a map object by calling the Java
            // getContainerFeature and wrapping the returned reference.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (mapObject == null ? IntPtr.Zero : ((global::Java.Lang.Object) mapObject).Handle);
                // The result comes back as a JNI local reference for the returned Java object.
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod ("getContainerFeature.(Ljava/lang/Object;)Lcom/google/maps/android/data/Feature;", this, __args);
                // TransferLocalRef lets the wrapper take over that local reference. The declared
                // return type is nullable because Java may return null.
                return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
            } finally {
                // Keeps mapObject's wrapper alive until the Java call has returned, so its handle
                // stays valid throughout.
                global::System.GC.KeepAlive (mapObject);
            }
      }

      static Delegate cb_getContainerFeature_Ljava_lang_Object_;
#pragma warning disable 0169
      static Delegate GetGetContainerFeature_Ljava_lang_Object_Handler ()
      {
        if (cb_getContainerFeature_Ljava_lang_Object_ == null)
          cb_getContainerFeature_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetContainerFeature_Ljava_lang_Object_);
        return cb_getContainerFeature_Ljava_lang_Object_;
      }

      /// <summary>
      /// Receives a Java call, runs the managed GetContainerFeature, and hands the result back as a
      /// raw JNI handle.
      /// </summary>
      static IntPtr n_GetContainerFeature_Ljava_lang_Object_ (IntPtr jnienv, IntPtr native__this, IntPtr native_mapObject)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        global::Java.Lang.Object? mapObject = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_mapObject, JniHandleOwnership.DoNotTransfer);
        // ToLocalJniHandle produces a new local reference for Java to own. The managed result
        // object keeps its own reference.
        IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.GetContainerFeature (mapObject));
        return __ret;
      }
#pragma warning restore 0169

      static Delegate cb_getContainers;
#pragma warning disable 0169
      static Delegate GetGetContainersHandler ()
      {
        if (cb_getContainers == null)
          cb_getContainers = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetContainers);
        return cb_getContainers;
      }

      /// <summary>
      /// Lets Java read the Containers property, including a subclass override, as the return value
      /// of getContainers.
      /// </summary>
      static IntPtr n_GetContainers (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.Containers);
      }
#pragma warning restore 0169
      /// <summary>
      /// Exposes the Java getContainers result as a Java Iterable wrapper. It is protected, so only
      /// subclasses can read it from C#.
      /// </summary>
      protected unsafe virtual global::Java.Lang.IIterable Containers {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getContainers' and count(parameter)=0]"
        [Register ("getContainers", "()Ljava/lang/Iterable;", "GetGetContainersHandler")]
        get {
          const string __id = "getContainers.()Ljava/lang/Iterable;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          // The ! only silences the nullable warning; no null check runs on the returned wrapper.
          return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
        }
      }

      static Delegate cb_getDefaultLineStringStyle;
#pragma warning disable 0169
      static Delegate GetGetDefaultLineStringStyleHandler ()
      {
        if (cb_getDefaultLineStringStyle == null)
          cb_getDefaultLineStringStyle = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetDefaultLineStringStyle);
        return cb_getDefaultLineStringStyle;
      }

      static IntPtr n_GetDefaultLineStringStyle (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.DefaultLineStringStyle);
      }
#pragma warning restore 0169
      /// <summary>
      /// Fetches the Java default line string style each time it is read; the wrapper is not cached
      /// on the C# side.
      /// </summary>
      public virtual unsafe global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLineStringStyle? DefaultLineStringStyle {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getDefaultLineStringStyle' and count(parameter)=0]"
        [Register ("getDefaultLineStringStyle", "()Lcom/google/maps/android/data/geojson/GeoJsonLineStringStyle;", "GetGetDefaultLineStringStyleHandler")]
        get {
          const string __id = "getDefaultLineStringStyle.()Lcom/google/maps/android/data/geojson/GeoJsonLineStringStyle;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          // The peer takes the returned local reference. A null Java result surfaces as null,
          // matching the nullable type.
          return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonLineStringStyle> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }
      }

      static Delegate cb_getDefaultPointStyle;
#pragma warning disable 0169
      static Delegate GetGetDefaultPointStyleHandler ()
      {
        if (cb_getDefaultPointStyle == null)
          cb_getDefaultPointStyle = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetDefaultPointStyle);
        return cb_getDefaultPointStyle;
      }

      static IntPtr n_GetDefaultPointStyle (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.DefaultPointStyle);
      }
#pragma warning restore 0169
      public virtual unsafe global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPointStyle? DefaultPointStyle {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getDefaultPointStyle' and count(parameter)=0]"
        [Register ("getDefaultPointStyle", "()Lcom/google/maps/android/data/geojson/GeoJsonPointStyle;", "GetGetDefaultPointStyleHandler")]
        get {
          const string __id = "getDefaultPointStyle.()Lcom/google/maps/android/data/geojson/GeoJsonPointStyle;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPointStyle> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }
      }

      static Delegate cb_getDefaultPolygonStyle;
#pragma warning disable 0169
      static Delegate GetGetDefaultPolygonStyleHandler ()
      {
        if (cb_getDefaultPolygonStyle == null)
          cb_getDefaultPolygonStyle = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetDefaultPolygonStyle);
        return cb_getDefaultPolygonStyle;
      }

      static IntPtr n_GetDefaultPolygonStyle (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.DefaultPolygonStyle);
      }
#pragma warning restore 0169
      /// <summary>
      /// Same pattern as the point and line string styles: each read makes a fresh Java call and
      /// wraps the result.
      /// </summary>
      public virtual unsafe global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygonStyle? DefaultPolygonStyle {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getDefaultPolygonStyle' and count(parameter)=0]"
        [Register ("getDefaultPolygonStyle", "()Lcom/google/maps/android/data/geojson/GeoJsonPolygonStyle;", "GetGetDefaultPolygonStyleHandler")]
        get {
          const string __id = "getDefaultPolygonStyle.()Lcom/google/maps/android/data/geojson/GeoJsonPolygonStyle;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.GeoJson.GeoJsonPolygonStyle> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }
      }

      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getFeature' and count(parameter)=1 and parameter[1][@type='java.lang.Object']]"
      [Register ("getFeature", "(Ljava/lang/Object;)Lcom/google/maps/android/data/Feature;", "GetGetFeature_Ljava_lang_Object_Handler")]
      public virtual unsafe global::Android.Gms.Maps.Utils.Data.Feature? GetFeature (global::Java.Lang.Object? mapObject)
      {
         
            // Mirrors GetContainerFeature: wraps mapObject, calls the Java getFeature, and takes
            // ownership of the returned reference.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (mapObject == null ? IntPtr.Zero : ((global::Java.Lang.Object) mapObject).Handle);
                var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod ("getFeature.(Ljava/lang/Object;)Lcom/google/maps/android/data/Feature;", this, __args);
                return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
            } finally {
                global::System.GC.KeepAlive (mapObject);
            }
      }

      static Delegate cb_getFeature_Ljava_lang_Object_;
#pragma warning disable 0169
      static Delegate GetGetFeature_Ljava_lang_Object_Handler ()
      {
        if (cb_getFeature_Ljava_lang_Object_ == null)
          cb_getFeature_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_L) n_GetFeature_Ljava_lang_Object_);
        return cb_getFeature_Ljava_lang_Object_;
      }

      static IntPtr n_GetFeature_Ljava_lang_Object_ (IntPtr jnienv, IntPtr native__this, IntPtr native_mapObject)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        global::Java.Lang.Object? mapObject = global::Java.Lang.Object.GetObject<global::Java.Lang.Object> (native_mapObject, JniHandleOwnership.DoNotTransfer);
        IntPtr __ret = JNIEnv.ToLocalJniHandle (__this.GetFeature (mapObject));
        return __ret;
      }
#pragma warning restore 0169

      static Delegate cb_getFeatures;
#pragma warning disable 0169
      static Delegate GetGetFeaturesHandler ()
      {
        if (cb_getFeatures == null)
          cb_getFeatures = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetFeatures);
        return cb_getFeatures;
      }

      static IntPtr n_GetFeatures (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.Features);
      }
#pragma warning restore 0169
      /// <summary>
      /// Unlike Containers and GroundOverlays this Iterable is public. Its elements are Java
      /// objects, and reading them needs further wrapping.
      /// </summary>
      public virtual unsafe global::Java.Lang.IIterable Features {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getFeatures' and count(parameter)=0]"
        [Register ("getFeatures", "()Ljava/lang/Iterable;", "GetGetFeaturesHandler")]
        get {
          const string __id = "getFeatures.()Ljava/lang/Iterable;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          // As with Containers, the ! only suppresses the warning; a null Java result is not
          // checked here.
          return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
        }
      }

      static Delegate cb_getGroundOverlays;
#pragma warning disable 0169
      static Delegate GetGetGroundOverlaysHandler ()
      {
        if (cb_getGroundOverlays == null)
          cb_getGroundOverlays = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetGroundOverlays);
        return cb_getGroundOverlays;
      }

      static IntPtr n_GetGroundOverlays (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.GroundOverlays);
      }
#pragma warning restore 0169
      /// <summary>
      /// Protected like Containers. Each read returns a new wrapper over whatever the Java
      /// getGroundOverlays returns.
      /// </summary>
      protected unsafe virtual global::Java.Lang.IIterable GroundOverlays {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getGroundOverlays' and count(parameter)=0]"
        [Register ("getGroundOverlays", "()Ljava/lang/Iterable;", "GetGetGroundOverlaysHandler")]
        get {
          const string __id = "getGroundOverlays.()Ljava/lang/Iterable;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          return global::Java.Lang.Object.GetObject<global::Java.Lang.IIterable> (__rm.Handle, JniHandleOwnership.TransferLocalRef)!;
        }
      }

      /// <summary>
      /// Delegate cache for getMap, which Java uses when a subclass overrides Map.
      /// </summary>
      static Delegate cb_getMap;
#pragma warning disable 0169
      static Delegate GetGetMapHandler ()
      {
        if (cb_getMap == null)
          cb_getMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_L) n_GetMap);
        return cb_getMap;
      }

      static IntPtr n_GetMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return JNIEnv.ToLocalJniHandle (__this.Map);
      }
#pragma warning restore 0169

      /// <summary>
      /// The setter of Map has its own callback and cache, because Java sees getMap and setMap as
      /// separate methods.
      /// </summary>
      static Delegate cb_setMap_Lcom_google_android_gms_maps_GoogleMap_;
#pragma warning disable 0169
      static Delegate GetSetMap_Lcom_google_android_gms_maps_GoogleMap_Handler ()
      {
        if (cb_setMap_Lcom_google_android_gms_maps_GoogleMap_ == null)
          cb_setMap_Lcom_google_android_gms_maps_GoogleMap_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetMap_Lcom_google_android_gms_maps_GoogleMap_);
        return cb_setMap_Lcom_google_android_gms_maps_GoogleMap_;
      }

      /// <summary>
      /// Java to C# path for setMap: the incoming GoogleMap handle is wrapped without taking
      /// ownership, then assigned through the possibly overridden property.
      /// </summary>
      static void n_SetMap_Lcom_google_android_gms_maps_GoogleMap_ (IntPtr jnienv, IntPtr native__this, IntPtr native_map)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        global::Android.Gms.Maps.GoogleMap? map = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.GoogleMap> (native_map, JniHandleOwnership.DoNotTransfer);
        // Routing through the property setter means a subclass override of Map also runs when Java
        // calls setMap.
        __this.Map = map;
      }
#pragma warning restore 0169
      /// <summary>
      /// Both accessors forward to the Java getMap and setMap; neither keeps a managed copy of the
      /// map.
      /// </summary>
      public virtual unsafe global::Android.Gms.Maps.GoogleMap? Map {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='getMap' and count(parameter)=0]"
        [Register ("getMap", "()Lcom/google/android/gms/maps/GoogleMap;", "GetGetMapHandler")]
        get {
          const string __id = "getMap.()Lcom/google/android/gms/maps/GoogleMap;";
          var __rm = _members.InstanceMethods.InvokeVirtualObjectMethod (__id, this, null);
          return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.GoogleMap> (__rm.Handle, JniHandleOwnership.TransferLocalRef);
        }
        // The setter is registered separately so Java's setMap can reach an overriding C# setter.
        [Register ("setMap", "(Lcom/google/android/gms/maps/GoogleMap;)V", "GetSetMap_Lcom_google_android_gms_maps_GoogleMap_Handler")]
        set {
          const string __id = "setMap.(Lcom/google/android/gms/maps/GoogleMap;)V";
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                // Assigning null sends a null GoogleMap reference to the Java setMap.
                __args [0] = new JniArgumentValue (value == null ? IntPtr.Zero : ((global::Java.Lang.Object) value).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod (__id, this, __args);
            } finally {
                global::System.GC.KeepAlive (value);
            }
        }
      }

      /// <summary>
      /// Cache for the hasContainers callback, which returns a JNI boolean rather than a handle.
      /// </summary>
      static Delegate cb_hasContainers;
#pragma warning disable 0169
      static Delegate GetHasContainersHandler ()
      {
        if (cb_hasContainers == null)
          cb_hasContainers = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasContainers);
        return cb_hasContainers;
      }

      /// <summary>
      /// Returns the managed property value directly, because a bool needs no reference conversion
      /// for Java.
      /// </summary>
      static bool n_HasContainers (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return __this.HasContainers;
      }
#pragma warning restore 0169
      /// <summary>
      /// Asks the Java hasContainers for its answer. The result is a plain bool, so there is no
      /// reference to take over or release.
      /// </summary>
      protected unsafe virtual bool HasContainers {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='hasContainers' and count(parameter)=0]"
        [Register ("hasContainers", "()Z", "GetHasContainersHandler")]
        get {
          const string __id = "hasContainers.()Z";
          // InvokeVirtualBooleanMethod returns the Java boolean already converted to a C# bool.
          var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
          return __rm;
        }
      }

      static Delegate cb_hasFeatures;
#pragma warning disable 0169
      static Delegate GetHasFeaturesHandler ()
      {
        if (cb_hasFeatures == null)
          cb_hasFeatures = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_HasFeatures);
        return cb_hasFeatures;
      }

      static bool n_HasFeatures (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return __this.HasFeatures;
      }
#pragma warning restore 0169
      /// <summary>
      /// Same shape as HasContainers, but calling the Java hasFeatures.
      /// </summary>
      protected unsafe virtual bool HasFeatures {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='hasFeatures' and count(parameter)=0]"
        [Register ("hasFeatures", "()Z", "GetHasFeaturesHandler")]
        get {
          const string __id = "hasFeatures.()Z";
          var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
          return __rm;
        }
      }

      static Delegate cb_isLayerOnMap;
#pragma warning disable 0169
      static Delegate GetIsLayerOnMapHandler ()
      {
        if (cb_isLayerOnMap == null)
          cb_isLayerOnMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_Z) n_IsLayerOnMap);
        return cb_isLayerOnMap;
      }

      static bool n_IsLayerOnMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        return __this.IsLayerOnMap;
      }
#pragma warning restore 0169
      /// <summary>
      /// Read live from Java on every access, so it reflects AddLayerToMap and RemoveLayerFromMap
      /// calls made on either side.
      /// </summary>
      public virtual unsafe bool IsLayerOnMap {
        // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='isLayerOnMap' and count(parameter)=0]"
        [Register ("isLayerOnMap", "()Z", "GetIsLayerOnMapHandler")]
        get {
          const string __id = "isLayerOnMap.()Z";
          var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod (__id, this, null);
          return __rm;
        }
      }

      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='removeFeature' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.Feature']]"
      [Register ("removeFeature", "(Lcom/google/maps/android/data/Feature;)V", "GetRemoveFeature_Lcom_google_maps_android_data_Feature_Handler")]
      protected unsafe virtual void RemoveFeature (global::Android.Gms.Maps.Utils.Data.Feature feature)
      {
       
            // KeepAlive in finally holds the feature wrapper until the Java removeFeature call
            // returns or throws.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (feature == null ? IntPtr.Zero : ((global::Java.Lang.Object) feature).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod ("removeFeature.(Lcom/google/maps/android/data/Feature;)V", this, __args);
            } finally {
                global::System.GC.KeepAlive (feature);
            }
      }

      static Delegate cb_removeFeature_Lcom_google_maps_android_data_Feature_;
#pragma warning disable 0169
      static Delegate GetRemoveFeature_Lcom_google_maps_android_data_Feature_Handler ()
      {
        if (cb_removeFeature_Lcom_google_maps_android_data_Feature_ == null)
          cb_removeFeature_Lcom_google_maps_android_data_Feature_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_RemoveFeature_Lcom_google_maps_android_data_Feature_);
        return cb_removeFeature_Lcom_google_maps_android_data_Feature_;
      }

      static void n_RemoveFeature_Lcom_google_maps_android_data_Feature_ (IntPtr jnienv, IntPtr native__this, IntPtr native_feature)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        global::Android.Gms.Maps.Utils.Data.Feature? feature = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Feature> (native_feature, JniHandleOwnership.DoNotTransfer);
        __this.RemoveFeature (feature);
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='removeLayerFromMap' and count(parameter)=0]"
      [Register ("removeLayerFromMap", "()V", "GetRemoveLayerFromMapHandler")]
      public virtual unsafe void RemoveLayerFromMap ()
      {
       
            // Forwards to the Java removeLayerFromMap with no arguments.
            _members.InstanceMethods.InvokeVirtualVoidMethod ("removeLayerFromMap.()V", this, null);
      }

      static Delegate cb_removeLayerFromMap;
#pragma warning disable 0169
      static Delegate GetRemoveLayerFromMapHandler ()
      {
        if (cb_removeLayerFromMap == null)
          cb_removeLayerFromMap = JNINativeWrapper.CreateDelegate ((_JniMarshal_PP_V) n_RemoveLayerFromMap);
        return cb_removeLayerFromMap;
      }

      static void n_RemoveLayerFromMap (IntPtr jnienv, IntPtr native__this)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        __this.RemoveLayerFromMap ();
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='setOnFeatureClickListener' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.Layer.OnFeatureClickListener']]"
      [Register ("setOnFeatureClickListener", "(Lcom/google/maps/android/data/Layer$OnFeatureClickListener;)V", "GetSetOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_Handler")]
      public virtual unsafe void SetOnFeatureClickListener (global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener listener)
      {
       
            // Hands the listener to the Java setOnFeatureClickListener. The FeatureClick event
            // also goes through this method, passing its implementor on add and null after the
            // last remove.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                // Passing null clears the Java listener, which is how the event's remove path
                // detaches.
                __args [0] = new JniArgumentValue (listener == null ? IntPtr.Zero : ((global::Java.Lang.Object) listener).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod ("setOnFeatureClickListener.(Lcom/google/maps/android/data/Layer$OnFeatureClickListener;)V", this, __args);
            } finally {
                global::System.GC.KeepAlive (listener);
            }
      }

      static Delegate cb_setOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_;
#pragma warning disable 0169
      static Delegate GetSetOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_Handler ()
      {
        if (cb_setOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_ == null)
          cb_setOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_SetOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_);
        return cb_setOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_;
      }

      /// <summary>
      /// Java to C# path for setOnFeatureClickListener, so a C# override sees listeners installed
      /// from Java.
      /// </summary>
      static void n_SetOnFeatureClickListener_Lcom_google_maps_android_data_Layer_OnFeatureClickListener_ (IntPtr jnienv, IntPtr native__this, IntPtr native_listener)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        // The listener handle is wrapped through the interface; for a Java-only implementation
        // this yields an IOnFeatureClickListenerInvoker.
        global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener listener = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer.IOnFeatureClickListener> (native_listener, JniHandleOwnership.DoNotTransfer);
        __this.SetOnFeatureClickListener (listener);
      }
#pragma warning restore 0169
      // Metadata.xml XPath method reference: path="/api/package[@name='com.google.maps.android.data']/class[@name='Layer']/method[@name='storeRenderer' and count(parameter)=1 and parameter[1][@type='com.google.maps.android.data.Renderer']]"
      [Register ("storeRenderer", "(Lcom/google/maps/android/data/Renderer;)V", "GetStoreRenderer_Lcom_google_maps_android_data_Renderer_Handler")]
      protected unsafe virtual void StoreRenderer (global::Android.Gms.Maps.Utils.Data.Renderer renderer)
      {
       
            // Passes the renderer's handle to the Java storeRenderer, or a null reference if
            // renderer is null.
            try {
                JniArgumentValue* __args = stackalloc JniArgumentValue [1];
                __args [0] = new JniArgumentValue (renderer == null ? IntPtr.Zero : ((global::Java.Lang.Object) renderer).Handle);
                _members.InstanceMethods.InvokeVirtualVoidMethod ("storeRenderer.(Lcom/google/maps/android/data/Renderer;)V", this, __args);
            } finally {
                global::System.GC.KeepAlive (renderer);
            }
      }

      /// <summary>
      /// Delegate cache for the storeRenderer callback, built on first use.
      /// </summary>
      static Delegate cb_storeRenderer_Lcom_google_maps_android_data_Renderer_;
#pragma warning disable 0169
      static Delegate GetStoreRenderer_Lcom_google_maps_android_data_Renderer_Handler ()
      {
        if (cb_storeRenderer_Lcom_google_maps_android_data_Renderer_ == null)
          cb_storeRenderer_Lcom_google_maps_android_data_Renderer_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_StoreRenderer_Lcom_google_maps_android_data_Renderer_);
        return cb_storeRenderer_Lcom_google_maps_android_data_Renderer_;
      }

      /// <summary>
      /// Java to C# path for storeRenderer: the renderer handle is wrapped without taking ownership
      /// before the managed method runs.
      /// </summary>
      static void n_StoreRenderer_Lcom_google_maps_android_data_Renderer_ (IntPtr jnienv, IntPtr native__this, IntPtr native_renderer)
      {
        global::Android.Gms.Maps.Utils.Data.Layer __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Layer> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
        global::Android.Gms.Maps.Utils.Data.Renderer? renderer = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Data.Renderer> (native_renderer, JniHandleOwnership.DoNotTransfer);
        // The call goes through the virtual StoreRenderer, so a subclass override receives
        // renderers stored from the Java side.
        __this.StoreRenderer (renderer);
      }
#pragma warning restore 0169
    }
  }
