/*
 * Like Rt60SampleLimits_t but built on a SerializedRt60Sample_t. It still needs exactly 36
 * Rt60DataLimits_t entries when marshaled.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct SerializedRt60SampleLimits_t : ISupportByteArrayConversion
{
	public SerializedRt60Sample_t stSam;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
	public Rt60DataLimits_t[] stLim;
}
