/*
 * Sequential RT60 average: an RaHeader_t, one Rt60Sample_t, then exactly 100 per-position
 * decay-count bytes when marshaled. Rt60Record_t embeds this struct as its stAvg field.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct Rt60Average_t : ISupportByteArrayConversion
{
	public RaHeader_t stHdr;

	public Rt60Sample_t stSam;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
	public byte[] decaysPerPosition;
}
