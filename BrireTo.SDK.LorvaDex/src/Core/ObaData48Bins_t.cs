/*
 * Defines two structs that each embed a fixed run of 48 detector records, one of DetectorTs_t and
 * one of DetectorTs2_t.
 */
using BrireTo.SDK.LorvaDex.Interface;
using BrireTo.SDK.LorvaDex.Legacy;
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Core;

[Serializable]
public struct ObaData48Bins_t : ISupportByteArrayConversion
{
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
    public DetectorTs_t[]  oba;
}

[Serializable]
public struct ObaData48Bins2_t : ISupportByteArrayConversion
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)]
	public DetectorTs2_t[]  oba;
}
