/*
 * Exposes a Java map-object manager and its nested Collection class to C# through JNI, with each
 * managed object wrapping a Java peer handle. Constructors create the Java instance only when no
 * handle exists yet, passing the GoogleMap or the owning manager as the single argument. Clear and
 * Remove forward to the Java virtual methods. The static handler getters build cached delegates
 * that let Java call back into managed overrides. The protected MAllObjects and MMap properties
 * read and write Java instance fields directly, converting between local references and managed
 * wrappers.
 */
using Android.Runtime;
using Java.Interop;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Android.Gms.Maps.Utils.Collections
{
    /// <java-name>com/google/maps/android/collections/MapObjectManager</java-name>
    [global::Android.Runtime.Register("com/google/maps/android/collections/MapObjectManager", DoNotGenerateAcw = true)]
    [global::Java.Interop.JavaTypeParameters(new string[] { "O", "C extends com.google.maps.android.collections.MapObjectManager.Collection" })]
    public abstract class MapObjectManager : global::Java.Lang.Object
    {

        /// <java-name>com/google/maps/android/collections/MapObjectManager$Collection</java-name>
        [global::Android.Runtime.Register("com/google/maps/android/collections/MapObjectManager$Collection", DoNotGenerateAcw = true)]
        public class Collection : global::Java.Lang.Object
        {
            /// <summary>
            /// JNI class handle of the nested Java Collection type, taken from the shared _members
            /// table.
            /// </summary>
            internal new static IntPtr class_ref
            {
                get => _members.JniPeerType.PeerReference.Handle;
            }

            /// <summary>
            /// Returning this class's own _members makes member lookups resolve against the nested
            /// Java class, not the outer manager.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Advanced)]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public override global::Java.Interop.JniPeerMembers JniPeerMembers
            {
                get => _members;
            }

            /// <summary>
            /// Reports this binding's Java class to the runtime's dispatch checks, paired with
            /// ThresholdType below.
            /// </summary>
            [EditorBrowsable(EditorBrowsableState.Advanced)]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            protected override IntPtr ThresholdClass
            {
                get => _members.JniPeerType.PeerReference.Handle;
            }

            [EditorBrowsable(EditorBrowsableState.Advanced)]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            protected override global::System.Type ThresholdType
            {
                get => _members.ManagedPeerType;
            }

            /// <summary>
            /// Wraps an existing Java object handle; transfer tells whether this wrapper takes over
            /// the reference.
            /// </summary>
            protected Collection(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
            {
            }

            [global::Android.Runtime.Register(".ctor", "(Lcom/google/maps/android/collections/MapObjectManager;)V", "")]
            public unsafe Collection(global::Android.Gms.Maps.Utils.Collections.MapObjectManager __self)
                : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
            {
                // The signature is built from the declaring type of the runtime type, because the
                // nested Java class constructor takes its enclosing manager. For Collection itself
                // that is MapObjectManager, giving
                // "(Lcom/google/maps/android/collections/MapObjectManager;)V".
                string __id = "(L" + global::Android.Runtime.JNIEnv.GetJniName(GetType().DeclaringType) + ";)V";
                // A nonzero handle means a Java peer is already bound, so no second Java instance
                // is created.
                if (Handle != IntPtr.Zero)
                    return;

                try
                {
                    JniArgumentValue* __argsTrimmable = stackalloc JniArgumentValue[1];
                    // The single argument slot holds the owning manager's handle, or IntPtr.Zero
                    // when __self is null.
                    __argsTrimmable[0] = new JniArgumentValue(((global::Java.Lang.Object)(object)__self) == null ? IntPtr.Zero : ((global::Java.Lang.Object)(object)__self).Handle);
                    // StartCreateInstance returns the new Java object's reference, and SetHandle
                    // binds it to this wrapper, taking over that local reference.
                    // FinishCreateInstance then completes construction, so the wrapper is bound
                    // before construction finishes.
                    var __r = _members.InstanceMethods.StartCreateInstance(__id, ((object)this).GetType(), __argsTrimmable);
                    SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);
                    _members.InstanceMethods.FinishCreateInstance(__id, this, __argsTrimmable);
                }
                finally
                {
                    // Keeps __self reachable until the JNI calls that used its raw handle have
                    // returned.
                    GC.KeepAlive(__self);
                }

            }

            /// <summary>
            /// Delegate for Java-to-managed calls of clear, created lazily and then reused by
            /// GetClearHandler.
            /// </summary>
            static Delegate? cb_clear;
#pragma warning disable android0000
            [Register("clear", "()V", "GetClearHandler")]
            public virtual unsafe void Clear()
#pragma warning restore android0000
            {
                const string __id = "clear.()V";
                // Virtual dispatch through JNI with no arguments, so an override of clear on the
                // Java side runs.
                _members.InstanceMethods.InvokeVirtualVoidMethod(__id, this, null);
            }
            /// <summary>
            /// Named in the Register attribute on Clear; the runtime asks it for the native
            /// callback so Java calls reach managed overrides.
            /// </summary>
            private static Delegate GetClearHandler()
            {
                if (cb_clear == null)
                    cb_clear = JNINativeWrapper.CreateDelegate(new _JniMarshal_PP_V(n_Clear));
                return cb_clear;
            }

            private static void n_Clear(IntPtr jnienv, IntPtr native__this)
            {
                // Looks up the managed wrapper for the Java this without taking ownership of the
                // reference, then calls Clear virtually so a managed override runs.
                global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.MapObjectManager.Collection>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
                __this.Clear();
            }

            /// <summary>
            /// Shared by every Collection wrapper: holds the JNI class and the member lookups for
            /// the nested Java class.
            /// </summary>
            static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/collections/MapObjectManager$Collection", typeof(MapObjectManager.Collection));
        }

        // Maps to the Java field mAllObjects, declared as java.util.Map.
        [Register("mAllObjects")]
        protected IDictionary MAllObjects
        {
            get
            {
                const string __id = "mAllObjects.Ljava/util/Map;";

                var __v = _members.InstanceFields.GetObjectValue(__id, this);
                // Wraps the field's local reference as a JavaDictionary, which takes over that
                // reference.
                return JavaDictionary.FromJniHandle(__v.Handle, JniHandleOwnership.TransferLocalRef)!;
            }
            set
            {
                const string __id = "mAllObjects.Ljava/util/Map;";

                // The value is turned into a temporary local reference, stored in the field, and
                // that reference is deleted in finally even if SetValue throws.
                IntPtr native_value = JavaDictionary.ToLocalJniHandle(value);
                try
                {
                    _members.InstanceFields.SetValue(__id, this, new JniObjectReference(native_value));
                }
                finally
                {
                    JNIEnv.DeleteLocalRef(native_value);
                }
            }
        }

        // Maps to the Java field mMap holding the GoogleMap; the getter's result is nullable.
        [Register("mMap")]
        protected global::Android.Gms.Maps.GoogleMap? MMap
        {
            get
            {
                const string __id = "mMap.Lcom/google/android/gms/maps/GoogleMap;";

                var __v = _members.InstanceFields.GetObjectValue(__id, this);
                // GetObject returns a managed wrapper for the handle and takes over the local
                // reference.
                return global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.GoogleMap>(__v.Handle, JniHandleOwnership.TransferLocalRef);
            }
            set
            {
                const string __id = "mMap.Lcom/google/android/gms/maps/GoogleMap;";

                // Same temporary-reference pattern as the MAllObjects setter: convert, store, then
                // delete in finally.
                IntPtr native_value = JNIEnv.ToLocalJniHandle(value);
                try
                {
                    _members.InstanceFields.SetValue(__id, this, new JniObjectReference(native_value));
                }
                finally
                {
                    JNIEnv.DeleteLocalRef(native_value);
                }
            }
        }

        // JNI class handle of the outer Java MapObjectManager type.
        internal new static IntPtr class_ref
        {
            get => _members.JniPeerType.PeerReference.Handle;
        }

        // Points member lookups in this class at the outer Java class's table.
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get => _members;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override IntPtr ThresholdClass
        {
            get => _members.JniPeerType.PeerReference.Handle;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get => _members.ManagedPeerType;
        }

        // Used to wrap an existing Java object, including through MapObjectManagerInvoker, because
        // this class is abstract.
        protected MapObjectManager(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {

        }

        // Shared JNI member table for the outer Java class; every field and method access in this
        // class goes through it.
        static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/collections/MapObjectManager", typeof(MapObjectManager));

        [Register(".ctor", "(Lcom/google/android/gms/maps/GoogleMap;)V", "")]
        public unsafe MapObjectManager(global::Android.Gms.Maps.GoogleMap map) : base(IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
        {
            const string __id = "(Lcom/google/android/gms/maps/GoogleMap;)V";
            // Skips creation when a Java peer is already bound to this wrapper.
            if (Handle != IntPtr.Zero)
                return;

            try
            {
                JniArgumentValue* __argsTrimmable = stackalloc JniArgumentValue[1];
                // A null map is passed to Java as IntPtr.Zero.
                __argsTrimmable[0] = new JniArgumentValue(((global::Java.Lang.Object)(object)map) == null ? IntPtr.Zero : ((global::Java.Lang.Object)(object)map).Handle);
                // Same two-step creation as in Collection: start, bind the handle, then finish.
                var __r = _members.InstanceMethods.StartCreateInstance(__id, ((object)this).GetType(), __argsTrimmable);
                SetHandle(__r.Handle, JniHandleOwnership.TransferLocalRef);
                _members.InstanceMethods.FinishCreateInstance(__id, this, __argsTrimmable);
            }
            finally
            {
                // Keeps map reachable until the Java constructor call that used its handle has
                // returned.
                GC.KeepAlive(map);
            }

        }

        // Delegate for Java-to-managed calls of remove, created lazily by its handler getter.
        static Delegate? cb_remove_Ljava_lang_Object_;
#pragma warning disable android0000
        [Register("remove", "(Ljava/lang/Object;)Z", "GetRemove_Ljava_lang_Object_Handler")]
        public virtual unsafe bool Remove(global::Java.Lang.Object @object)
#pragma warning restore android0000
        {
            const string __id = "remove.(Ljava/lang/Object;)Z";

            // @object is passed as a temporary local reference. The Java remove result is returned
            // as is, and the reference is deleted in finally whether or not the call throws.
            IntPtr native__object = JNIEnv.ToLocalJniHandle(@object);
            try
            {
                JniArgumentValue* __argsTrimmable = stackalloc JniArgumentValue[1];
                __argsTrimmable[0] = new JniArgumentValue(native__object);
                var __rm = _members.InstanceMethods.InvokeVirtualBooleanMethod(__id, this, __argsTrimmable);
                return __rm;
            }
            finally
            {
                JNIEnv.DeleteLocalRef(native__object);
                GC.KeepAlive(@object);
            }
        }
        // Named in Remove's Register attribute; builds the callback delegate once and returns the
        // cached one afterwards.
        private static Delegate GetRemove_Ljava_lang_Object_Handler()
        {
            if (cb_remove_Ljava_lang_Object_ == null)
                cb_remove_Ljava_lang_Object_ = JNINativeWrapper.CreateDelegate(new _JniMarshal_PPL_Z(n_Remove_Ljava_lang_Object_));
            return cb_remove_Ljava_lang_Object_;
        }

        private static bool n_Remove_Ljava_lang_Object_(IntPtr jnienv, IntPtr native__this, IntPtr native__object)
        {
            // Both handles are wrapped without taking ownership, since Java still owns them. The
            // call goes to the virtual Remove, so a managed override decides the result.
            global::Android.Gms.Maps.Utils.Collections.MapObjectManager __this = global::Java.Lang.Object.GetObject<global::Android.Gms.Maps.Utils.Collections.MapObjectManager>(jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
            global::Java.Lang.Object? @object = global::Java.Lang.Object.GetObject<global::Java.Lang.Object>(native__object, JniHandleOwnership.DoNotTransfer);
            bool __ret = __this.Remove(@object!);
            return __ret;
        }

    }
}
