/*
 * Listens for Windows device-change messages through a window created with HwndSource and turns
 * each burst of them into one USB re-enumeration. The window hook passes node-change notifications
 * to a Throttler, which waits until notifications stop for the configured time and then calls the
 * detector on a thread-pool thread. ResetMessageSink rebuilds the window and Dispose tears it
 * down.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Interop;
using System.Windows;
using System.Runtime.InteropServices.ComTypes;
using Windows.Graphics.Imaging;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.Tools.WinSpecific
{
    ////////////////////////////////////////////////////////////////////////////
    // MessageSink
    ////////////////////////////////////////////////////////////////////////////
    #region MessageSink.cs
    public class MessageSink : IDisposable
    {
        private const int WM_DEVICECHANGE = 0x219;

        private IUsbDetector _usbDetector;
        private ILogProvider _logProvider;
        private ILogFile _log;

        Throttler _deviceChangeDispatch;

        private HwndSource _source = null;
        public nint Handle
        {
            // Zero when the window could not be created.
            get => _source?.Handle ?? nint.Zero;
        }

        public MessageSink(IUsbDetector usbDetector, ILogProvider logProvider, int throttle = 1)
        {
            _logProvider = logProvider;
            _log = _logProvider?.GetLog(LogType.Monitors);
            _usbDetector = usbDetector;
            // The throttle is in whole seconds, so the default of 1 runs enumeration about one
            // second after the last notification.
            _deviceChangeDispatch = new Throttler(HandleDeviceChange, TimeSpan.FromSeconds(throttle));
            CreateHandle();
        }

        private void CreateHandle()
        {
            try
            {
                var parms = new HwndSourceParameters();
                parms.HwndSourceHook = new HwndSourceHook(WndProc);
                parms.WindowName = "LDUtilities Message Sink";
                _source = new HwndSource(parms);
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so _source stays null and Handle reads
                // zero.
                _log?.Error(ex);
            }
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Only the node-change notification is marked handled. Other messages stay unhandled
            // so default processing still sees them.
            handled = false;
            try
            {
                if (msg == WM_DEVICECHANGE)
                {
                    switch (wParam.ToInt32())
                    {
                        case 0x0007: //DBT_DEVNODES_CHANGED:
                            handled = true;
                            _log?.Write(LogLevel.DebugHigh, $"Got WM_DEVICECHANGE message notifying UsbDetector...");
                            // Returns at once, and enumeration happens later off this thread.
                            _deviceChangeDispatch.Trigger();
                            break;
                    }
                }
                else
                    _log?.Write(LogLevel.DebugHigh, () => $"Got windows message {msg}...");
            }
            catch (Exception ex)
            {
                _log?.Error(ex);
            }

            return IntPtr.Zero;
        }

        void HandleDeviceChange()
        {
            _log?.Write(LogLevel.DebugHigh, "Calling EnumerateCurrentDevices...");
            // Can run on a thread-pool thread, not on the window's thread.
            _usbDetector?.EnumerateCurrentDevices(true);
        }

        public void ResetMessageSink()
        {
            try
            {
                // The old window is destroyed before the new one is made, so only one hook
                // receives messages afterward.
                DestroyHandle();
                CreateHandle();
            }
            catch (Exception ex)
            {
                _log?.Error(ex);
            }
        }

        private void DestroyHandle()
        {
            _source?.Dispose();
            _source?.RemoveHook(new HwndSourceHook(WndProc));
        }

        public void Dispose()
        {
            DestroyHandle();
        }
    }
    #endregion
    #region Throttler.cs
    public class Throttler
    {
        TimeSpan _latency;
        DateTime _execTime = DateTime.MinValue;
        Action _handler;
        bool _triggered;

        /// <summary>
        /// Uses a default quiet period of 500 ms.
        /// </summary>
        public Throttler(Action handler) : this(handler, TimeSpan.FromMilliseconds(500)) { }

        public Throttler(Action handler, TimeSpan latency)
        {
            _handler = handler;
            _latency = latency;
        }

        public void Trigger()
        {
            // Each call pushes the deadline out. With a 1 s latency, triggers at 0 s and 0.6 s
            // give a deadline of 1.6 s and a single handler call.
            _execTime = DateTime.Now + _latency;
            if (!_triggered)
            {
                _triggered = true;
                Task.Run(async () =>
                {
                    while (DateTime.Now < _execTime)
                    {
                        // Polls every 100 ms, so the handler may run up to about 100 ms after the
                        // deadline.
                        await Task.Delay(100);
                    }
                    // The flag is cleared before the handler runs, so a trigger arriving during
                    // the handler starts a new wait.
                    _triggered = false;
                    _handler?.Invoke();
                });
            }
        }
    }

    #endregion
}
