/*
 * One Rt60Sample_t followed by Rt60DataLimits_t entries; when marshaled, the limits array must
 * hold exactly 36 entries.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60SampleLimits_t : ISupportByteArrayConversion
{
	public Rt60Sample_t stSam;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
	public Rt60DataLimits_t[] stLim;
}
