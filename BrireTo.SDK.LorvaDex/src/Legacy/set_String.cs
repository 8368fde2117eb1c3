/*
 * A 255-byte ANSI buffer leaves room for 254 characters plus a terminator. teds and flags follow
 * at offsets 256 and 260, making 264 bytes in all.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_String             : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]

        public string data;
        public int teds;
        public int flags;
    }
}
