/*
 * Gives managed code a way to call the Java class PdfExporterBridge and to receive its
 * BridgeCallback results, using the same marshalling as Android.Print.PdfExporter.
 * PrintWebViewToPdf converts a WebView, a string and an IBridgeCallback into JNI arguments for the
 * static Java printWebViewToPdf. Java reports results by calling the n_ methods that
 * IBridgeCallbackInvoker hands to the runtime through its cached handler getters. Those methods
 * locate the managed IBridgeCallback, such as PdfExporterBridgeCallback, which raises its
 * SuccessCallback or FailureCallback. The handler getter names must stay in step with the
 * connector strings in the interface's Register attributes.
 */
using System;
using Android.Runtime;
using Java.Interop;
using Java.IO;

namespace Com.Brireto.Webviewpdf {
	[global::Android.Runtime.Register ("com/brireto/webviewpdf/PdfExporterBridge", DoNotGenerateAcw=true)]
	public class PdfExporterBridge : global::Java.Lang.Object {
		/// <summary>
		/// Class handle taken from the shared _members table.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// All instance calls through this wrapper resolve against the PdfExporterBridge Java
		/// class.
		/// </summary>
		public override JniPeerMembers JniPeerMembers {
			get {
				return _members;
			}
		}

		/// <summary>
		/// The Java class and managed type reported here both come from _members.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps an existing Java reference; transfer controls whether this object takes ownership
		/// of it.
		/// </summary>
		protected PdfExporterBridge (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
		}

		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe PdfExporterBridge ()
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// A non-zero handle means the Java object already exists, so no new one is created.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// Creates the Java object with the "()V" constructor for the runtime type. The handle
			// is bound before FinishCreateInstance runs the constructor.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", ((object) this).GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		[global::Android.Runtime.Register ("printWebViewToPdf", "(Landroid/webkit/WebView;Ljava/lang/String;Lcom/brireto/webviewpdf/PdfExporterBridge$BridgeCallback;)V", "")]
		public static unsafe void PrintWebViewToPdf (Android.Webkit.WebView? p0, string? p1, Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback? p2)
		{
			// A Java string local reference is created here and always deleted in the finally
			// block.
			IntPtr native_p1 = JNIEnv.NewString (p1);
			// The name and JNI signature must match the Java method exactly, including the nested
			// BridgeCallback type.
			const string __id = "printWebViewToPdf.(Landroid/webkit/WebView;Ljava/lang/String;Lcom/brireto/webviewpdf/PdfExporterBridge$BridgeCallback;)V";
			try {
				// Arguments are in Java parameter order; a null view or callback becomes a zero
				// handle.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JniArgumentValue (native_p1);
				__args [2] = new JniArgumentValue ((p2 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p2).Handle);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				JNIEnv.DeleteLocalRef (native_p1);
				// p0 and p2 are kept reachable until the Java call has returned.
				global::System.GC.KeepAlive (p0);
				global::System.GC.KeepAlive (p2);
			}
		}

		/// <summary>
		/// Lookup table keyed to the PdfExporterBridge Java class name.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("com/brireto/webviewpdf/PdfExporterBridge", typeof (PdfExporterBridge));

		/// <summary>
		/// Lets managed code call a Java BridgeCallback object and supplies the static handlers
		/// Java uses to reach managed implementations.
		/// </summary>
		[global::Android.Runtime.Register ("com/brireto/webviewpdf/PdfExporterBridge$BridgeCallback", DoNotGenerateAcw=true)]
		internal class IBridgeCallbackInvoker : global::Java.Lang.Object, Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback {
			private static IntPtr java_class_ref {
				get {
					return _members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback.JniPeerType.PeerReference.Handle;
				}
			}

			public override JniPeerMembers JniPeerMembers {
				get {
					return _members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback;
				}
			}

			protected override IntPtr ThresholdClass {
				get { return _members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback.JniPeerType.PeerReference.Handle; }
			}

			protected override global::System.Type ThresholdType {
				get { return _members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback.ManagedPeerType; }
			}

			/// <summary>
			/// Called by the runtime when a Java BridgeCallback reference must be exposed as
			/// IBridgeCallback.
			/// </summary>
			public IBridgeCallbackInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer) {}

			/// <summary>
			/// Holds the onFailure delegate after its first creation.
			/// </summary>
			static Delegate? cb_onFailure_OnFailure_Ljava_lang_String_;
			/// <summary>
			/// Looked up by name from the Register attribute on IBridgeCallback.OnFailure.
			/// </summary>
			static Delegate GetOnFailure_Ljava_lang_String_Handler ()
			{
				// Wraps n_OnFailure_Ljava_lang_String_ in the _JniMarshal_PPL_V delegate shape.
				if (cb_onFailure_OnFailure_Ljava_lang_String_ == null)
					cb_onFailure_OnFailure_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnFailure_Ljava_lang_String_);
				return cb_onFailure_OnFailure_Ljava_lang_String_;
			}

			/// <summary>
			/// Java-side entry. It resolves the managed callback for native__this, reads the
			/// message string without taking ownership, and forwards it.
			/// </summary>
			static void n_OnFailure_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback __this = global::Java.Lang.Object.GetObject<Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				string? p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnFailure (p0!);
			}

			/// <summary>
			/// Invokes onFailure on the wrapped Java object, freeing the temporary string
			/// afterwards.
			/// </summary>
			public unsafe void OnFailure (string? p0)
			{
				IntPtr native_p0 = JNIEnv.NewString (p0);
				const string __id = "onFailure.(Ljava/lang/String;)V";
				try {
					JniArgumentValue* __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue (native_p0);
					_members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}

			static Delegate? cb_onSuccess_OnSuccess_Ljava_io_File_;
			/// <summary>
			/// Creates and caches the onSuccess delegate on first use.
			/// </summary>
			static Delegate GetOnSuccess_Ljava_io_File_Handler ()
			{
				if (cb_onSuccess_OnSuccess_Ljava_io_File_ == null)
					cb_onSuccess_OnSuccess_Ljava_io_File_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnSuccess_Ljava_io_File_);
				return cb_onSuccess_OnSuccess_Ljava_io_File_;
			}

			/// <summary>
			/// Java-side entry for success. The File reference is wrapped without ownership before
			/// being forwarded.
			/// </summary>
			static void n_OnSuccess_Ljava_io_File_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback __this = global::Java.Lang.Object.GetObject<Com.Brireto.Webviewpdf.PdfExporterBridge.IBridgeCallback> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				Java.IO.File? p0 = global::Java.Lang.Object.GetObject<Java.IO.File> (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnSuccess (p0!);
			}

			/// <summary>
			/// Passes the File's own handle, so no reference needs deleting; KeepAlive covers the
			/// call.
			/// </summary>
			public unsafe void OnSuccess (Java.IO.File? p0)
			{
				const string __id = "onSuccess.(Ljava/io/File;)V";
				try {
					JniArgumentValue* __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
					_members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
				} finally {
					global::System.GC.KeepAlive (p0);
				}
			}

			/// <summary>
			/// Lookup table for the BridgeCallback interface, tied to the invoker type.
			/// </summary>
			static readonly JniPeerMembers _members_com_brireto_webviewpdf_PdfExporterBridge_BridgeCallback = new XAPeerMembers ("com/brireto/webviewpdf/PdfExporterBridge$BridgeCallback", typeof (IBridgeCallbackInvoker));
		}

		/// <summary>
		/// Names IBridgeCallbackInvoker as the wrapper the runtime uses for Java BridgeCallback
		/// objects.
		/// </summary>
		[global::Android.Runtime.Register ("com/brireto/webviewpdf/PdfExporterBridge$BridgeCallback", "", "Com.Brireto.Webviewpdf.PdfExporterBridge/IBridgeCallbackInvoker")]
		public interface IBridgeCallback : IJavaObject {

			/// <summary>
			/// Getter name, invoker type and assembly; renaming any of them breaks the onFailure
			/// binding.
			/// </summary>
			[global::Android.Runtime.Register ("onFailure", "(Ljava/lang/String;)V", "GetOnFailure_Ljava_lang_String_Handler:Com.Brireto.Webviewpdf.PdfExporterBridge/IBridgeCallbackInvoker, HybridWebView")]
			void OnFailure (string? p0);

			[global::Android.Runtime.Register ("onSuccess", "(Ljava/io/File;)V", "GetOnSuccess_Ljava_io_File_Handler:Com.Brireto.Webviewpdf.PdfExporterBridge/IBridgeCallbackInvoker, HybridWebView")]
			void OnSuccess (Java.IO.File? p0);
		}
	}
}
