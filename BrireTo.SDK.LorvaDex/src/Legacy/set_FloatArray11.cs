/*
 * Holds 12 floats inline, then teds at offset 48 and flags at 52, for 56 bytes in all; data needs
 * at least 12 elements when marshalled.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_FloatArray11             : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 12, ArraySubType = UnmanagedType.R4)]

        public float[] data;
        public int teds;
        public int flags;
    }
}
