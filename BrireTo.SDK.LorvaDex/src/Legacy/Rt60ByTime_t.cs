/*
 * Pairs 36 per-band time traces with 36 matching Rt60DataLimits_t point sets; both arrays must
 * hold exactly 36 elements to marshal.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60ByTime_t
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
	public Rt60TimeSample_t[] freq;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
	public Rt60DataLimits_t[] stLim;
}
