/*
 * Has the same layout as Rt60TimeSample_t: 1995 inline 4-byte floats, 7980 bytes when marshalled.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60_TimeSample_t
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1995, ArraySubType = UnmanagedType.R4)]
		public float[] sample;
	}
}
