/*
 * Average record built on an RA_Common_t header and one Rt60_SampleT2_t. Like Rt60Average_t, it
 * ends with exactly 100 per-position decay-count bytes when marshaled.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60_AverageT2_t : ISupportByteArrayConversion
{
	public RA_Common_t com;

	public Rt60_SampleT2_t T2;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
	public byte[] decaysPerPosition;
}
