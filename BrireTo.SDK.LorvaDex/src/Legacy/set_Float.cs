/*
 * A float setting plus teds and flags, laid out as 12 bytes: data at offset 0, teds at 4, flags at
 * 8.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_Float              : ISupportByteArrayConversion
    {
        public float data;
        public int teds;
        public int flags;
    }
}
