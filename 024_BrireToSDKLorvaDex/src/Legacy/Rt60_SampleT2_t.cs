using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The T2 (receiving room) RT60 sample: the same layout as Rt60Sample_t, one row of 36 band
/// values for each Rt60RecType member before Max.
/// </summary>
[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60_SampleT2_t : ISupportByteArrayConversion
{
	public ushort includeInAvg;
	public ushort position;
	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
	public Rt60SampleData_t[] data;
}
