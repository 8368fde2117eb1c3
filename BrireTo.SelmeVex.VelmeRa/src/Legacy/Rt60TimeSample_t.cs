/*
 * Wraps 1995 float samples marshalled inline as 4-byte reals, which is 7980 bytes in native
 * layout.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60TimeSample_t
	{
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1995, ArraySubType = UnmanagedType.R4)]
		public float[] sample;
	}
}
