/*
 * One time trace of 1995 four-byte floats; the array must have exactly 1995 elements, 7980 bytes,
 * to marshal.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60TimeSample_t : ISupportByteArrayConversion
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1995, ArraySubType = UnmanagedType.R4)]
	public float[] sample;
}
