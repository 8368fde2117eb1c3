/*
 * Serialized RT60 average: an RaHeader_t, one SerializedRt60Sample_t, and decaysPerPosition, which
 * marshals as exactly 100 inline bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SerializedRt60Average_t
	{
		public RaHeader_t stHdr;
		public SerializedRt60Sample_t stSam;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
		public Byte[] decaysPerPosition;
	}
}
