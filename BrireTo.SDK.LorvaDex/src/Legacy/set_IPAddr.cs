/*
 * Four bytes inline, then teds at offset 4 and flags at 8, for 12 bytes in all; data needs at
 * least four elements when marshalled.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_IPAddr             : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]

        public byte[] data;
        public int teds;
        public int flags;
    }
}
