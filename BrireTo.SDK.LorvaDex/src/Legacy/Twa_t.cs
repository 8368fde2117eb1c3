/*
 * Lays out a 32-byte record; with p_twa in place, dosefract and dose fall at offsets 16 and 24.
 */
using Newtonsoft.Json;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct Twa_t : LorvaDex.Interface.ISupportByteArrayConversion
    {
        public float level;
        public float time;
        int p_twa; // added to get data aligned correctly
        public int count;
        public UInt64 dosefract;
        public UInt64 dose;
    }
}
