/*
 * Wraps a Windows job object: the constructor creates it and applies extended limits with flag
 * 0x2000, AddProcess assigns processes to it, and Close releases the handle, which both Dispose
 * and the finalizer reach through Dispose(bool). A failure to set the limits is only written to
 * the console, and construction continues.
 */
using System;
using System.Diagnostics;
using BrireTo.SelmeVex.VelmeRa.Utilities;
using BrireTo.SDK.LDConnectionStd.Interface;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Utilities;

namespace JalbeLix
{
    public class JobManager : IDisposable, IJobManager
    {
        private IntPtr _handle;
        private bool _disposed;

        public LogType Logging { get; set; }

        public JobManager()
        {
            _handle = WinAPI.CreateJobObject(IntPtr.Zero, null);

            var info = new WinAPI.JOBOBJECT_BASIC_LIMIT_INFORMATION();
            info.LimitFlags = 0x2000;

            var extendedInfo = new WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION();
            extendedInfo.BasicLimitInformation = info;

            // The struct is copied into unmanaged memory because SetInformationJobObject takes a
            // pointer and a byte length.
            var length = System.Runtime.InteropServices.Marshal.SizeOf(typeof(WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
            var extendedInfoPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(length);
            System.Runtime.InteropServices.Marshal.StructureToPtr(extendedInfo, extendedInfoPtr, false);

            if (!WinAPI.SetInformationJobObject(_handle, WinAPI.JobObjectInfoType.ExtendedLimitInformation, extendedInfoPtr, (uint)length))
            {
                string message = string.Format("Unable to set information.  Error: {0}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                Console.WriteLine("Unable to start job! {0}", message);
            }
        }

        public bool AddProcess(IntPtr processHandle)
        {
            LogFileStd.WriteLog(string.Format("Tracking process {0}", processHandle.ToInt64()), Logging);
            return WinAPI.AssignProcessToJobObject(_handle, processHandle);
        }

        /// <summary>
        /// Looks the process up by id and assigns its handle; GetProcessById throws if no process
        /// with that id is running.
        /// </summary>
        public bool AddProcess(int processId)
        {
            return AddProcess(Process.GetProcessById(processId).Handle);
        }

        public void Close()
        {
            LogFileStd.WriteLog("Closing down all processes", Logging);
            // The handle is zeroed after closing, and Dispose(bool) reaches this only once because
            // of _disposed.
            WinAPI.CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                Close();
                _disposed = true;
            }
        }

        /// <summary>
        /// Runs if Dispose was never called, so the handle still gets closed; Dispose calls
        /// SuppressFinalize so this is skipped.
        /// </summary>
        ~JobManager() 
        {
             // Do not change this code.  Put cleanup code in Dispose(bool disposing) above.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
