/*
 * Same layout as Rt60TimeSample_t: exactly 1995 four-byte floats, 7980 bytes when marshaled.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60_TimeSample_t : ISupportByteArrayConversion
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1995, ArraySubType = UnmanagedType.R4)]
	public float[] sample;
}
