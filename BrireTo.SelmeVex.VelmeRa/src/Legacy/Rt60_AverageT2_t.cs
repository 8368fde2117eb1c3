/*
 * Combines an RA_Common_t block and a T2 sample with decaysPerPosition, which marshals as exactly
 * 100 inline unsigned bytes.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60_AverageT2_t
	{
		public RA_Common_t com;
		public Rt60_SampleT2_t T2;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 100, ArraySubType = UnmanagedType.U1)]
		public Byte[] decaysPerPosition;
	}
}
