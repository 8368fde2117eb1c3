/*
 * Pairs one RT60 sample with 36 limit sets, marshalled inline; 36 is also the number of
 * ThirdOctaveSpectralIndex entries.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60SampleLimits_t
	{
		public Rt60Sample_t stSam;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
		public Rt60DataLimits_t[] stLim;
	};
}
