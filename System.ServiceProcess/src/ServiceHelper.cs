/*
 * Extension methods on ServiceController that rewrite a Windows service's stored configuration
 * through advapi32 calls: one pair turns the delayed flag for automatic start on or off, the other
 * sets the start type. Each method takes the controller's service handle in a using block so it is
 * released afterwards, and passes the raw pointer to the native call. On failure, it reads the
 * last Win32 error and throws an ExternalException carrying that error's message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace System.ServiceProcess
{
    public static class ServiceHelper
    {
        /// <summary>
        /// Passed for each setting that must stay as it is, so only the chosen field is changed.
        /// </summary>
        const uint SERVICE_NO_CHANGE = 0xffffffff;
        /// <summary>
        /// Info level that tells ChangeServiceConfig2 the structure passed is the
        /// delayed-auto-start one.
        /// </summary>
        const uint SERVICE_CONFIG_DELAYED_AUTO_START_INFO = 3;

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool ChangeServiceConfig(
            IntPtr hService,
            uint nServiceType,
            uint nStartType,
            uint nErrorControl,
            string lpBinaryPathName,
            string lpLoadOrderGroup,
            IntPtr lpdwTagId,
            [In] char[] lpDependencies,
            string lpServiceStartName,
            string lpPassword,
            string lpDisplayName);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool ChangeServiceConfig2(IntPtr hService, uint dwInfoLevel, ref SERVICE_DELAYED_AUTO_START_INFO lpInfo);

        public static void EnableDelayedAutoStart(this ServiceController svc)
        {
            SetAutoStart(svc, true);
        }

        /// <summary>
        /// Shared by both public toggles: true sets the delayed flag and false clears it.
        /// </summary>
        private static void SetAutoStart(ServiceController svc, bool AutoStartOn)
        {
            using (SafeHandle handle = svc.ServiceHandle)
            {
            IntPtr scHandle = handle.DangerousGetHandle();
            SERVICE_DELAYED_AUTO_START_INFO Auto = new SERVICE_DELAYED_AUTO_START_INFO();
            Auto.fDelayedAutostart = AutoStartOn;
            // SetLastError on the import is what lets GetLastWin32Error below return this call's
            // failure code rather than a later one.
            bool ok = ChangeServiceConfig2(scHandle, SERVICE_CONFIG_DELAYED_AUTO_START_INFO, ref Auto);
            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                Win32Exception ex = new Win32Exception(err);
                throw new ExternalException("Could not change service delayed start settings: " + ex.Message);
            }
            }
        }

        public static void DisableDelayedAutoStart(this ServiceController svc)
        {
            SetAutoStart(svc, false);
        }

        public static void ChangeStartMode(this ServiceController svc, ServiceStartMode mode)
        {
            using (SafeHandle handle = svc.ServiceHandle)
            {
            IntPtr scHandle = handle.DangerousGetHandle();
            
            // ServiceStartMode values are cast straight to Win32 start types, e.g. Automatic
            // becomes 2 and Disabled becomes 4. The null strings and zero pointer leave those
            // settings unchanged.
            bool ok = ChangeServiceConfig(
                scHandle,
                SERVICE_NO_CHANGE,
                (uint)mode,
                SERVICE_NO_CHANGE,
                null,
                null,
                IntPtr.Zero,
                null,
                null,
                null,
                null);
            if (!ok)
            {
                int err = Marshal.GetLastWin32Error();
                Win32Exception ex = new Win32Exception(err);
                throw new ExternalException("Could not change service start type: " + ex.Message);
            }
            }
        }

        /// <summary>
        /// Mirrors the native structure; the bool is marshalled as a 4-byte Win32 BOOL to match its
        /// layout.
        /// </summary>
        struct SERVICE_DELAYED_AUTO_START_INFO
        {
            [MarshalAs(UnmanagedType.Bool)]
            public bool fDelayedAutostart;
        }
    }
}
