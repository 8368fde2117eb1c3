/*
 * Provides blocking waits and event pumping for the WPF UI thread. DoEvents runs one nested
 * dispatcher frame until queued higher-priority work drains. SleepWithPump uses DoEvents in 30 ms
 * steps on the UI thread, so the window keeps repainting and handling input while the caller
 * waits. Off the UI thread it simply sleeps.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class MessagePump
    {
        /// <summary>
        /// Returns the native handle of the window that holds mouse capture for the calling thread.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto, ExactSpelling = false, CallingConvention = CallingConvention.Winapi)]
        public static extern nint GetCapture();

        /// <summary>
        /// The callback is queued at Background priority, so every pending item of higher priority
        /// runs before it clears Continue and PushFrame returns. Any exception raised while pumping
        /// is swallowed.
        /// </summary>
        public static void DoEvents()
        {
            try
            {
                var frame = new DispatcherFrame(true);
                Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background,
                    new SendOrPostCallback(delegate (object arg)
                    {
                        var f = arg as DispatcherFrame;
                        f.Continue = false;

                    }), frame);
                Dispatcher.PushFrame(frame);
            }
            catch (Exception)
            {

            }
        }
        /// <summary>
        /// The wait is split into time / 30 steps, and the remainder is dropped. For example, 100
        /// gives 3 steps of about 30 ms each plus pumping time, and any value below 30 gives no
        /// wait at all on the UI thread.
        /// </summary>
        public static void SleepWithPump(int time)
        {
            var iterations = time / 30;
            if(Application.Current.Dispatcher.CheckAccess())
            {
                if(Application.Current != null)
                {
                    // If a WPF window holds native capture, WPF capture is first moved onto that
                    // window and then released, so the capture is cleared before pumping starts.
                    Ioc.Default.GetService<IDispatcherHelper>().CheckInvokeOnUi(() =>
                    {
                        var cap = GetCapture();
                        if (Application.Current.Windows != null)
                        {
                            for (var i = 0; i < Application.Current.Windows.Count; i++)
                            {
                                var w = Application.Current.Windows[i];
                                var helper = new WindowInteropHelper(w);
                                if (helper.Handle == cap)
                                {
                                    Mouse.Capture(w, CaptureMode.Element);
                                    w.ReleaseMouseCapture();
                                    break;
                                }
                            }
                        }
					});
                }

                for (var i = 0; i < iterations; i++)
                {
                    DoEvents();
                    Thread.Sleep(30);
                }
            }
            else
            {
                // Off the UI thread nothing needs pumping, so the full time is slept in one call.
                Thread.Sleep(time);
            }
        }
    }
}
