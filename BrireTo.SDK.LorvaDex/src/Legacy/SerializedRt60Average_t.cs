/*
 * Counterpart of Rt60Average_t that carries a SerializedRt60Sample_t, with 16 data entries instead
 * of 17. That sample sits between the RaHeader_t and the 100 decay-count bytes.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct SerializedRt60Average_t : ISupportByteArrayConversion
{
	public RaHeader_t stHdr;

	public SerializedRt60Sample_t stSam;

	[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
	public byte[] decaysPerPosition;
}
