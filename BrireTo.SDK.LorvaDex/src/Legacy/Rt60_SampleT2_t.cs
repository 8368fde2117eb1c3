using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The T2 (receiving room) RT60 sample: the include flag and position, then one row of 36
/// third-octave band values for each result the parser copies out (one curvature row serves T20
/// and T30).
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60_SampleT2_t : ISupportByteArrayConversion
{
	public ushort includedInAvg;
	public ushort position;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] Leq;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] Lmax;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] Lbk;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] EDT;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] T20;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] T30;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] Cu;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] NL_T20;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] NL_T30;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] SD_T20;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] SD_T30;
}
