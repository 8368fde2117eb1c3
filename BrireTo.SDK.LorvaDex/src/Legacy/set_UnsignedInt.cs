/*
 * An unsigned int setting with teds and flags, 12 bytes in all: data at offset 0, teds at 4, flags
 * at 8.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct set_UnsignedInt        : ISupportByteArrayConversion
    {
        public uint data;
        public int teds;
        public int flags;
    }
}
