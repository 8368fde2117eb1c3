/*
 * Reads the current user's proxy settings through WinINet and returns them as an InternetProxyInfo
 * structure.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public class ProxyConfig
    {
        private const uint InternetOptionProxy = 38;

        [DllImport("wininet.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool InternetQueryOption(IntPtr hInternet, uint dwOption, IntPtr lpBuffer, ref int lpdwBufferLength);

        public static InternetProxyInfo GetProxyInformation()
        {
            int cap = 0;
            IntPtr ptr = IntPtr.Zero;
            // The first call passes no buffer, only so that cap receives the buffer size needed.
            // Its boolean result is ignored.
            InternetQueryOption(IntPtr.Zero, InternetOptionProxy, IntPtr.Zero, ref cap);
            try
            {
                // The buffer is native memory. The finally block frees it on both the return path
                // and the throw path.
                ptr = Marshal.AllocHGlobal(cap);
                if (InternetQueryOption(IntPtr.Zero, InternetOptionProxy, ptr, ref cap))
                {
                    return (InternetProxyInfo)Marshal.PtrToStructure(ptr, typeof(InternetProxyInfo));
                }
                // The Win32Exception picks up the last error recorded by the failed call, which
                // SetLastError makes available.
                throw new System.ComponentModel.Win32Exception();
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptr);
                }
            }

		}
    }
}
