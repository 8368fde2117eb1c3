/*
 * Two sequentially laid out structs implement ISupportByteArrayConversion: one holds an inline
 * array of six floats, and the other holds dB bounds, bin sizing and a spectrum count for
 * statistics.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct LnDataSpartan_t : ISupportByteArrayConversion
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
    public float[] lnData;
}


[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct LnStatConfig_t : ISupportByteArrayConversion
{
    public float lowerdB;
    public float upperdB;
    public int numBins;
    public int binsPerdB;
    public float binResolutiondB;
    public int numSpectra;
}
