/*
 * Holds 36 floats inline, then teds at offset 144 and flags at 148, for 152 bytes in all; data
 * needs at least 36 elements when marshalled.
 */
using System.Runtime.InteropServices;
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_FloatArray13             : ISupportByteArrayConversion
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]

        public float[] data;
        public int teds;
        public int flags;
    }
}
