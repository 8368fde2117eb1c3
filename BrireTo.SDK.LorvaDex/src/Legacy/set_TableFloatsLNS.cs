/*
 * Holds six floats inline, then teds at offset 24 and flags at 28, for 32 bytes in all; data needs
 * at least six elements when marshalled.
 */
using System.Runtime.InteropServices;
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_TableFloatsLNS         : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6, ArraySubType = UnmanagedType.R4)] 

        public float[] data;
        public int teds;
        public int flags;
    }
}
