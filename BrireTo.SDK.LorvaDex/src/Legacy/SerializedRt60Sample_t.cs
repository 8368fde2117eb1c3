/*
 * Same two ushort fields as Rt60Sample_t, but exactly 16 Rt60SampleData_t entries instead of 17,
 * so the marshaled size differs from Rt60Sample_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct SerializedRt60Sample_t : ISupportByteArrayConversion
{
	public ushort includeInAvg;

	public ushort position;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
	public Rt60SampleData_t[] data;
}
