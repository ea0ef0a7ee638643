/*
 * Gives C# a concrete wrapper for Java objects of the abstract MapObjectManager type, which cannot
 * itself be instantiated. It only wraps an existing handle and points JniPeerMembers and
 * ThresholdType at its own table, so inherited calls resolve against the same Java class with this
 * type as the managed peer.
 */
using Android.Runtime;
using Java.Interop;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Android.Gms.Maps.Utils.Collections
{
    /// <java-name>com/google/maps/android/collections/MapObjectManager</java-name>
    [global::Android.Runtime.Register("com/google/maps/android/collections/MapObjectManager", DoNotGenerateAcw = true)]
    internal class MapObjectManagerInvoker : MapObjectManager
    {

        /// <summary>
        /// Wraps a handle received from Java; it does not create a Java object.
        /// </summary>
        public MapObjectManagerInvoker(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public override global::Java.Interop.JniPeerMembers JniPeerMembers
        {
            get => _members;
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        protected override global::System.Type ThresholdType
        {
            get => _members.ManagedPeerType;
        }

        /// <summary>
        /// Same Java class as MapObjectManager, but registered with MapObjectManagerInvoker as the
        /// managed peer type.
        /// </summary>
        static readonly JniPeerMembers _members = new XAPeerMembers("com/google/maps/android/collections/MapObjectManager", typeof(MapObjectManagerInvoker));
    }
}
