/*
 * Embeds a separately launched viewer process's top-level window inside a WPF element.
 * BuildWindowCore starts the process with the meter port, the parent handle and a unique title. It
 * then polls for a window with that title, hides it and reparents it under the host. The process's
 * Exited event and the two flags separate a requested shutdown from an unexpected one.
 * DestroyWindowCore asks the process to close and kills it if it has not exited within a second.
 */
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Extension;
using BrireTo.SDK.LorvaDex.Utilities;
using BrireTo.SDK.LDViewModelsStd.Base;
using BrireTo.Tools.WinSpecific.Utilities;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Interop;
using BrireTo.SDK.LDConnectionStd.Utilities;
using System.Runtime.Versioning;
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SelmeVex.G4.Utilities
{
    [SupportedOSPlatform("windows10.0.19041")]
    public class NativeWindowHost : HwndHost
    {
        public event EventHandler ProcessClosedUnexpectedly;

        /// <summary>
        /// Set only when BuildWindowCore launches the process.
        /// </summary>
        private System.Diagnostics.Process _proc;
        /// <summary>
        /// Set by DestroyWindowCore before closing, so the Exited handler treats that exit as
        /// expected.
        /// </summary>
        private bool _toldToClose;
        /// <summary>
        /// Set by the Exited handler after a requested close. The delayed kill checks it to skip
        /// Kill when the process has already gone.
        /// </summary>
        private bool _closed;

        private readonly IStartProcess _startProcess;
        private readonly IJobManager _jobManager;
        private readonly ILogFile _log;

        public NativeWindowHost(IStartProcess startProcess, IJobManager jobManager, ILogProvider logProvider)
        {
            _startProcess = startProcess;
            _jobManager = jobManager;
            _log = logProvider.GetLog(LogType.GeneralLog);
        }

        /// <summary>
        /// Calls from other threads are re-posted to the dispatcher. When the window is shown, a
        /// redraw of it and all its children is queued on the UI thread after 500 ms.
        /// </summary>
        private void Show(IntPtr handle, bool visible)
        {
            if (Dispatcher.CheckAccess())
            {
                WinAPI.ShowWindow(handle, visible ? 1 : 0);
                if (visible)
                {
					Task.Run(async () =>
					{
						await Task.Delay(500);
						Dispatcher.Invoke(() => { WinAPI.RedrawWindow(handle, IntPtr.Zero, IntPtr.Zero, WinAPI.RedrawWindowFlags.AllChildren); });
					}).SafeFireAndForget();
				}
			}
			else
			{
                Dispatcher.BeginInvoke(new Action(() => Show(handle, visible)));
			}
        }

        public void Show(bool visible)
        {
            Show(Handle, visible);
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var handle = IntPtr.Zero;
            // The loop makes up to 51 lookups with a 100 ms sleep after each miss, so it blocks
            // for about 5.1 seconds when the window never appears.
            var times = 50;

            // Without a view model that has a port above zero, nothing is launched and a zero
            // handle is returned.
            if(DataContext is MeterViewModelBase mvm && mvm?.Model?.Connection?.Port > 0)
            {
                // DateTime.Now.Ticks makes the title unique, so the lookup finds only this
                // launch's window.
                var title = $"SpartanViewer_{DateTime.Now.Ticks}";
                _proc = _startProcess.LaunchPoseidonRemoteView(mvm.Model.Connection.Port, hwndParent.Handle.ToInt64(), title);
                _proc.EnableRaisingEvents = true;
                _proc.Exited += _proc_Exited;
                // Handing the process id to the job manager ties the child process to this
                // application's lifetime.
                _jobManager.AddProcess(_proc.Id);
                do
                {
                    handle = WinAPI.GetHandleWindowFromTitle(title);
                    if (handle != IntPtr.Zero)
                    {
                        // The window is hidden before reparenting. Show(true) makes it visible
                        // later.
                        Show(handle, false);
                        WinAPI.SetParent(handle, hwndParent.Handle);
                    }
                    else
                    {
                        Thread.Sleep(100);
                    }
                } while (handle == IntPtr.Zero && times-- > 0);
            }
            return new HandleRef(this, handle);
        }

        /// <summary>
        /// Runs on a thread-pool thread, so ProcessClosedUnexpectedly subscribers are not called on
        /// the UI thread.
        /// </summary>
        private void _proc_Exited(object sender, EventArgs e)
        {
            if (_toldToClose)
            {
                _closed = true;
                return;
            }

            ProcessClosedUnexpectedly?.Invoke(this, e);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            try
            {
                _toldToClose = true;
                _proc.CloseMainWindow();
                // A failure in the delayed kill does not reach the catch below; it is handed to
                // SafeFireAndForget.
                Task.Run(async () =>
                {
                    await Task.Delay(1000);
                    if (!_closed)
                    {
                        _proc.Kill();
                    }
                }).SafeFireAndForget();
            }
            catch (Exception ex)
            {
                // Exceptions are logged only, so the teardown of the host continues.
                _log.Error(ex, LogLevel.DebugHigh);
            }
        }
    }
}
