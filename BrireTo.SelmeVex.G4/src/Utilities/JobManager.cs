/*
 * Wraps a Windows job object. The constructor creates an unnamed job and applies an extended limit
 * structure with its basic limit flags set, logging instead of throwing if that fails. Processes
 * are added by handle or by process ID; Close and Dispose release the job handle, and the
 * finalizer does the same if Dispose was never called.
 */
using BrireTo.SelmeVex.VelmeRa.Utilities;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class JobManager : IDisposable
    {
        private IntPtr _handle;
        private bool _disposed;


        public JobManager()
        {
            _handle = WinAPI.CreateJobObject(IntPtr.Zero, null);
            WinAPI.JOBOBJECT_BASIC_LIMIT_INFORMATION info = new WinAPI.JOBOBJECT_BASIC_LIMIT_INFORMATION
            {
                LimitFlags = 0x2000
            };

            WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION extendedInfo = new WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION
            {
                BasicLimitInformation = info
            };

            // The structure is copied into unmanaged memory because SetInformationJobObject takes
            // a pointer and a byte length.
            int length = Marshal.SizeOf(typeof(WinAPI.JOBOBJECT_EXTENDED_LIMIT_INFORMATION));
            IntPtr extendedInfoPtr = Marshal.AllocHGlobal(length);
            Marshal.StructureToPtr(extendedInfo, extendedInfoPtr, false);

            // On failure the job still exists but without the limit; the Win32 error code is
            // written to the log.
            if (!WinAPI.SetInformationJobObject(_handle, WinAPI.JobObjectInfoType.ExtendedLimitInformation, extendedInfoPtr, (uint)length))
            {
                string fileLogMsg = string.Format("Unable to set information.  Error: {0}", Marshal.GetLastWin32Error());
                LogFile.WriteLog(@"Unable to start job!", fileLogMsg);
            }
        }


        public bool AddProcess(IntPtr processHandle)
        {
            return WinAPI.AssignProcessToJobObject(_handle, processHandle);
        }

        public bool AddProcess(int processId)
        {
            // GetProcessById throws for an ID with no running process.
            return this.AddProcess(System.Diagnostics.Process.GetProcessById(processId).Handle);
        }

        public void Close()
        {
            WinAPI.CloseHandle(_handle);
            _handle = IntPtr.Zero;
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls close the handle only once.
            if (!_disposed)
            {
                Close();
                _disposed = true;
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Finalizes an instance of the <see cref="T:JobManager"/> class.
        /// </summary>
        ~JobManager() { this.Dispose(false); }


        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }


}
