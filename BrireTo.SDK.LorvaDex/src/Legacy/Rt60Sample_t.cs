/*
 * One RT60 sample: two ushort fields, includeInAvg and position, then exactly 17 Rt60SampleData_t
 * entries. SerializedRt60Sample_t holds only 16 entries, so the two layouts differ in size.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60Sample_t : ISupportByteArrayConversion
{
	public ushort includeInAvg;

	public ushort position;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
	public Rt60SampleData_t[] data;
}
