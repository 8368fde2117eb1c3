/*
 * Declares an access-type enum and a struct that pairs it with proxy address and bypass strings.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Collections.Concurrent;

namespace BrireTo.SelmeVex.G4.Utilities
{
    #region Proxy Access
    /// <summary>
    /// The values are explicit and skip 2, so a cast from an int must use exactly these numbers.
    /// </summary>
    public enum InternetOpenType
    {
        PreConfig = 0,
        Direct = 1,
        Proxy = 3,
        PreConfigWithNoAutoProxy = 4
    }

    public struct InternetProxyInfo
    {
        public InternetOpenType AccessType;
        public String ProxyAddress;
        public String ProxyBypass;
    }
    #endregion

}
