/*
 * Gives managed code a way to call the Java class android/print/PdfExporter and to receive its
 * Callback results. PrintWebViewToPdf turns its WebView, string and callback into JNI handles and
 * passes them to the static Java method printWebViewToPdf. Results come back through
 * ICallbackInvoker. Its handler getters build and cache delegates to the n_ methods, which Java
 * calls. Those methods find the managed ICallback and forward the onFailure string or the
 * onSuccess File. Each getter is found by the name string in the interface's Register attributes,
 * so renaming a getter or nested type breaks the link.
 */
using System;
using Android.Runtime;
using Java.Interop;
using Java.IO;

namespace Android.Print {
	[global::Android.Runtime.Register ("android/print/PdfExporter", DoNotGenerateAcw=true)]
	public class PdfExporter : global::Java.Lang.Object {
		/// <summary>
		/// JNI class handle, read from the shared _members table like every other lookup in this
		/// class.
		/// </summary>
		internal static IntPtr class_ref {
			get {
				return _members.JniPeerType.PeerReference.Handle;
			}
		}

		/// <summary>
		/// Every instance call made through this wrapper is resolved against the Java class named
		/// in _members.
		/// </summary>
		public override JniPeerMembers JniPeerMembers {
			get {
				return _members;
			}
		}

		/// <summary>
		/// The Java class handle and the managed type reported to the runtime both come from
		/// _members, so the two always agree.
		/// </summary>
		protected override IntPtr ThresholdClass {
			get { return _members.JniPeerType.PeerReference.Handle; }
		}

		protected override global::System.Type ThresholdType {
			get { return _members.ManagedPeerType; }
		}

		/// <summary>
		/// Wraps a Java object that already exists; transfer says whether this wrapper takes over
		/// the reference it is given.
		/// </summary>
		protected PdfExporter (IntPtr javaReference, JniHandleOwnership transfer)
			: base (javaReference, transfer)
		{
		}

		[global::Android.Runtime.Register (".ctor", "()V", "")]
		public unsafe PdfExporter ()
			: base (IntPtr.Zero, JniHandleOwnership.DoNotTransfer)
		{
			// The handle is already set when a Java object exists for this peer, so no second Java
			// instance is made.
			if (((global::Java.Lang.Object) this).Handle != IntPtr.Zero)
				return;

			// Allocates the Java object through the no-argument constructor signature "()V", using
			// the runtime type of this object. SetHandle binds this peer to that object before
			// FinishCreateInstance runs the constructor.
			var __r = _members.InstanceMethods.StartCreateInstance ("()V", ((object) this).GetType (), null);
			SetHandle (__r.Handle, JniHandleOwnership.TransferLocalRef);
			_members.InstanceMethods.FinishCreateInstance ("()V", this, null);
		}

		[global::Android.Runtime.Register ("printWebViewToPdf", "(Landroid/webkit/WebView;Ljava/lang/String;Landroid/print/PdfExporter$Callback;)V", "")]
		public static unsafe void PrintWebViewToPdf (Android.Webkit.WebView? p0, string? p1, Android.Print.PdfExporter.ICallback? p2)
		{
			// The managed string is copied into a new Java local reference. The finally block
			// releases it even when the call throws.
			IntPtr native_p1 = JNIEnv.NewString (p1);
			// Java method name plus JNI signature. It must match the Java declaration exactly or
			// the method lookup fails.
			const string __id = "printWebViewToPdf.(Landroid/webkit/WebView;Ljava/lang/String;Landroid/print/PdfExporter$Callback;)V";
			try {
				// Three arguments in declaration order. A null WebView or callback is passed as a
				// zero handle.
				JniArgumentValue* __args = stackalloc JniArgumentValue [3];
				__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
				__args [1] = new JniArgumentValue (native_p1);
				__args [2] = new JniArgumentValue ((p2 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p2).Handle);
				_members.StaticMethods.InvokeVoidMethod (__id, __args);
			} finally {
				// KeepAlive keeps p0 and p2 reachable until the call has finished with their raw
				// handles.
				JNIEnv.DeleteLocalRef (native_p1);
				global::System.GC.KeepAlive (p0);
				global::System.GC.KeepAlive (p2);
			}
		}

		/// <summary>
		/// Lookup table tied to the Java class name; the properties, constructor and static call
		/// above all go through it.
		/// </summary>
		static readonly JniPeerMembers _members = new XAPeerMembers ("android/print/PdfExporter", typeof (PdfExporter));

		/// <summary>
		/// Wraps a Java object that implements Callback so managed code can call it. It also holds
		/// the static entry points Java uses to reach managed ICallback implementations.
		/// </summary>
		[global::Android.Runtime.Register ("android/print/PdfExporter$Callback", DoNotGenerateAcw=true)]
		internal class ICallbackInvoker : global::Java.Lang.Object, Android.Print.PdfExporter.ICallback {
			private static IntPtr java_class_ref {
				get {
					return _members_android_print_PdfExporter_Callback.JniPeerType.PeerReference.Handle;
				}
			}

			public override JniPeerMembers JniPeerMembers {
				get {
					return _members_android_print_PdfExporter_Callback;
				}
			}

			protected override IntPtr ThresholdClass {
				get { return _members_android_print_PdfExporter_Callback.JniPeerType.PeerReference.Handle; }
			}

			protected override global::System.Type ThresholdType {
				get { return _members_android_print_PdfExporter_Callback.ManagedPeerType; }
			}

			/// <summary>
			/// Used by the runtime to wrap an existing Java Callback reference as ICallback.
			/// </summary>
			public ICallbackInvoker (IntPtr handle, JniHandleOwnership transfer) : base (handle, transfer) {}

			/// <summary>
			/// Delegate cache, filled on the first request and reused afterwards.
			/// </summary>
			static Delegate? cb_onFailure_OnFailure_Ljava_lang_String_;
			/// <summary>
			/// Named in the Register attribute on ICallback.OnFailure; the runtime calls it to get
			/// the delegate for Java's onFailure.
			/// </summary>
			static Delegate GetOnFailure_Ljava_lang_String_Handler ()
			{
				// The delegate has the _JniMarshal_PPL_V shape: environment, target object and one
				// reference argument.
				if (cb_onFailure_OnFailure_Ljava_lang_String_ == null)
					cb_onFailure_OnFailure_Ljava_lang_String_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnFailure_Ljava_lang_String_);
				return cb_onFailure_OnFailure_Ljava_lang_String_;
			}

			/// <summary>
			/// Entry point from Java. It finds the managed ICallback for native__this without
			/// taking ownership, converts the Java string, and forwards it.
			/// </summary>
			static void n_OnFailure_Ljava_lang_String_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Android.Print.PdfExporter.ICallback __this = global::Java.Lang.Object.GetObject<Android.Print.PdfExporter.ICallback> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				string? p0 = JNIEnv.GetString (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnFailure (p0!);
			}

			/// <summary>
			/// Calls onFailure on the wrapped Java object. The abstract-method invoke dispatches to
			/// the Java implementation.
			/// </summary>
			public unsafe void OnFailure (string? p0)
			{
				IntPtr native_p0 = JNIEnv.NewString (p0);
				const string __id = "onFailure.(Ljava/lang/String;)V";
				try {
					JniArgumentValue* __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue (native_p0);
					_members_android_print_PdfExporter_Callback.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
				} finally {
					JNIEnv.DeleteLocalRef (native_p0);
				}
			}

			/// <summary>
			/// Same caching as the onFailure handler, but for onSuccess.
			/// </summary>
			static Delegate? cb_onSuccess_OnSuccess_Ljava_io_File_;
			static Delegate GetOnSuccess_Ljava_io_File_Handler ()
			{
				if (cb_onSuccess_OnSuccess_Ljava_io_File_ == null)
					cb_onSuccess_OnSuccess_Ljava_io_File_ = JNINativeWrapper.CreateDelegate ((_JniMarshal_PPL_V) n_OnSuccess_Ljava_io_File_);
				return cb_onSuccess_OnSuccess_Ljava_io_File_;
			}

			/// <summary>
			/// Entry point from Java for onSuccess. The Java File is wrapped as a managed
			/// Java.IO.File without taking ownership of the reference.
			/// </summary>
			static void n_OnSuccess_Ljava_io_File_ (IntPtr jnienv, IntPtr native__this, IntPtr native_p0)
			{
				Android.Print.PdfExporter.ICallback __this = global::Java.Lang.Object.GetObject<Android.Print.PdfExporter.ICallback> (jnienv, native__this, JniHandleOwnership.DoNotTransfer)!;
				Java.IO.File? p0 = global::Java.Lang.Object.GetObject<Java.IO.File> (native_p0, JniHandleOwnership.DoNotTransfer);
				__this.OnSuccess (p0!);
			}

			/// <summary>
			/// Passes the File's existing handle straight through; no local reference is created,
			/// so only KeepAlive is needed.
			/// </summary>
			public unsafe void OnSuccess (Java.IO.File? p0)
			{
				const string __id = "onSuccess.(Ljava/io/File;)V";
				try {
					JniArgumentValue* __args = stackalloc JniArgumentValue [1];
					__args [0] = new JniArgumentValue ((p0 == null) ? IntPtr.Zero : ((global::Java.Lang.Object) p0).Handle);
					_members_android_print_PdfExporter_Callback.InstanceMethods.InvokeAbstractVoidMethod (__id, this, __args);
				} finally {
					global::System.GC.KeepAlive (p0);
				}
			}

			/// <summary>
			/// Lookup table for the nested Callback interface, tied to the invoker type.
			/// </summary>
			static readonly JniPeerMembers _members_android_print_PdfExporter_Callback = new XAPeerMembers ("android/print/PdfExporter$Callback", typeof (ICallbackInvoker));
		}

		/// <summary>
		/// The third argument names the invoker type the runtime uses when a Java object must be
		/// surfaced as ICallback.
		/// </summary>
		[global::Android.Runtime.Register ("android/print/PdfExporter$Callback", "", "Android.Print.PdfExporter/ICallbackInvoker")]
		public interface ICallback : IJavaObject {

			/// <summary>
			/// The connector string is the handler getter name, the nested invoker type and the
			/// assembly, separated by ":" and ",". It must stay in sync with those names.
			/// </summary>
			[global::Android.Runtime.Register ("onFailure", "(Ljava/lang/String;)V", "GetOnFailure_Ljava_lang_String_Handler:Android.Print.PdfExporter/ICallbackInvoker, HybridWebView")]
			void OnFailure (string? p0);

			[global::Android.Runtime.Register ("onSuccess", "(Ljava/io/File;)V", "GetOnSuccess_Ljava_io_File_Handler:Android.Print.PdfExporter/ICallbackInvoker, HybridWebView")]
			void OnSuccess (Java.IO.File? p0);
		}
	}
}
