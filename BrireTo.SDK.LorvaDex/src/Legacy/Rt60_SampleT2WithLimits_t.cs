/*
 * Pairs one Rt60_SampleT2_t with 36 DataLimits_t entries, not Rt60DataLimits_t; the array must
 * hold exactly 36 elements to marshal.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60_SampleT2WithLimits_t : ISupportByteArrayConversion
{
	public Rt60_SampleT2_t T2;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
	public DataLimits_t[] idxPts;
}
