/*
 * Pairs a T2 sample with 36 DataLimits_t entries, which are inlined as a fixed 36-element array
 * when marshalled.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60_SampleT2WithLimits_t
	{
		public Rt60_SampleT2_t T2;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public DataLimits_t[] idxPts;
	}
}
