/*
 * Like Rt60Sample_t, but data has 16 inline entries instead of 17, which matches
 * SerializedRt60RecType.Max of 16.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct SerializedRt60Sample_t
	{
		public UInt16 includeInAvg;
		public UInt16 position;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
		public Rt60SampleData_t[] data;
	}
}
