/*
 * Like Rt60SampleLimits_t, but built on SerializedRt60Sample_t; stLim still marshals as 36 inline
 * Rt60DataLimits_t sets.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SerializedRt60SampleLimits_t
	{
		public SerializedRt60Sample_t stSam;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public Rt60DataLimits_t[] stLim;
	};
}
