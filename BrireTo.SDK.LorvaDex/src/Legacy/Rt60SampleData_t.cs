using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// One RT60 result row: a value for each of the 36 third-octave bands.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60SampleData_t : ISupportByteArrayConversion
{
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36, ArraySubType = UnmanagedType.R4)]
	public float[] sample;
}
