/*
 * Exposes a Java view-based clustering algorithm to managed code and lets Java call back into
 * managed overrides. Calls flow two ways. Each public virtual method packs its arguments and
 * invokes the Java method named by a "name.signature" string through the shared _members table.
 * Each static n_ method receives a call from Java, looks up the managed peer for the Java this and
 * calls the virtual method, so a managed subclass override runs. The Get...Handler methods, named
 * in the Register attributes, create those callback delegates once and cache them in the static
 * fields.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using Android.Runtime;
using Java.Interop;

namespace Android.Gms.Maps.Utils.Clustering.Algorithm {
	[Register ("com/google/maps/android/clustering/algo/NonHierarchicalViewBasedAlgorithm", DoNotGenerateAcw = true)]
	[JavaTypeParameters (new string [] { "T extends com.google.maps.android.clustering.ClusterItem" })]
	public class NonHierarchicalViewBasedAlgorithm : NonHierarchicalDistanceBasedAlgorithm, IScreenBasedAlgorithm {
		// Peer member table tied to the Java class name; every method lookup in this class goes
		// through it, so the name and signature strings below must match the Java declarations
		// exactly.
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/google/maps/android/clustering/algo/NonHierarchicalViewBasedAlgorithm", typeof (NonHierarchicalViewBasedAlgorithm));

		// Callback delegates stay null until the matching handler getter first runs, and are then
		// reused for every later request.
		static Delegate cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
		static Delegate cb_shouldReclusterOnMapMovement;
		static Delegate cb_updateViewSize_II;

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

		// Wraps an existing Java object reference instead of creating one; transfer says whether
		// this wrapper takes ownership of that reference.
		protected NonHierarchicalViewBasedAlgorithm (IntPtr javaReference, JniHandleOwnership transfer) : base (javaReference, transfer)
		{
		}

		[Register (".ctor", "(II)V", "")]
		public unsafe NonHierarchicalViewBasedAlgorithm (int screenWidth, int screenHeight) : base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			const string signature = "(II)V";
			// If a handle is already set, a Java instance already backs this peer, so returning
			// avoids creating a second one.
			if (Handle != IntPtr.Zero)
				return;
			JniArgumentValue* args = stackalloc JniArgumentValue [2];
			args [0] = new JniArgumentValue (screenWidth);
			args [1] = new JniArgumentValue (screenHeight);
			// Start creates the Java object with both sizes, SetHandle binds this wrapper to the
			// returned local reference and takes ownership of it, and Finish completes
			// construction with the same signature and arguments.
			var created = _members.InstanceMethods.StartCreateInstance (signature, GetType (), args);
			SetHandle (created.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance (signature, this, args);
		}

		static Delegate GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler ()
		{
			if (cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ == null)
				cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPL_V (n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_));
			return cb_onCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_;
		}

		// Entry point for Java: both handles are looked up without taking ownership, since the
		// Java caller still holds them, and the call is dispatched through the virtual method.
		static void n_OnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_ (IntPtr jnienv, IntPtr native__this, IntPtr native_cameraPosition)
		{
			var self = Java.Lang.Object.GetObject<NonHierarchicalViewBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			var cameraPosition = Java.Lang.Object.GetObject<Android.Gms.Maps.Model.CameraPosition> (native_cameraPosition, JniHandleOwnership.DoNotTransfer);
			self.OnCameraChange (cameraPosition);
		}

		[Register ("onCameraChange", "(Lcom/google/android/gms/maps/model/CameraPosition;)V", "GetOnCameraChange_Lcom_google_android_gms_maps_model_CameraPosition_Handler")]
		public virtual unsafe void OnCameraChange (Android.Gms.Maps.Model.CameraPosition cameraPosition)
		{
			try {
				JniArgumentValue* args = stackalloc JniArgumentValue [1];
				// A null camera position is sent to Java as a zero handle; the KeepAlive below
				// keeps the wrapper, and so its handle, alive until the Java call returns.
				args [0] = new JniArgumentValue (cameraPosition == null ? IntPtr.Zero : cameraPosition.Handle);
				_members.InstanceMethods.InvokeVirtualVoidMethod ("onCameraChange.(Lcom/google/android/gms/maps/model/CameraPosition;)V", this, args);
			} finally {
				GC.KeepAlive (cameraPosition);
			}
		}

		static Delegate GetShouldReclusterOnMapMovementHandler ()
		{
			if (cb_shouldReclusterOnMapMovement == null)
				cb_shouldReclusterOnMapMovement = JNINativeWrapper.CreateDelegate (new _JniMarshal_PP_Z (n_ShouldReclusterOnMapMovement));
			return cb_shouldReclusterOnMapMovement;
		}

		static bool n_ShouldReclusterOnMapMovement (IntPtr jnienv, IntPtr native__this)
		{
			var self = Java.Lang.Object.GetObject<NonHierarchicalViewBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			return self.ShouldReclusterOnMapMovement ();
		}

		[Register ("shouldReclusterOnMapMovement", "()Z", "GetShouldReclusterOnMapMovementHandler")]
		public virtual unsafe bool ShouldReclusterOnMapMovement ()
		{
			return _members.InstanceMethods.InvokeVirtualBooleanMethod ("shouldReclusterOnMapMovement.()Z", this, null);
		}

		static Delegate GetUpdateViewSize_IIHandler ()
		{
			if (cb_updateViewSize_II == null)
				cb_updateViewSize_II = JNINativeWrapper.CreateDelegate (new _JniMarshal_PPII_V (n_UpdateViewSize_II));
			return cb_updateViewSize_II;
		}

		static void n_UpdateViewSize_II (IntPtr jnienv, IntPtr native__this, int width, int height)
		{
			var self = Java.Lang.Object.GetObject<NonHierarchicalViewBasedAlgorithm> (jnienv, native__this, JniHandleOwnership.DoNotTransfer);
			self.UpdateViewSize (width, height);
		}

		[Register ("updateViewSize", "(II)V", "GetUpdateViewSize_IIHandler")]
		public virtual unsafe void UpdateViewSize (int width, int height)
		{
			// Width goes into slot 0 and height into slot 1, the order the (II)V signature
			// expects; for example, a 1080 by 1920 view sends 1080 then 1920.
			JniArgumentValue* args = stackalloc JniArgumentValue [2];
			args [0] = new JniArgumentValue (width);
			args [1] = new JniArgumentValue (height);
			_members.InstanceMethods.InvokeVirtualVoidMethod ("updateViewSize.(II)V", this, args);
		}
	}
}
