/*
 * One position's data: includeInAvg and position as 16-bit fields, then 17 Rt60SampleData_t
 * entries marshalled inline, one per Rt60RecType value below Max.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60Sample_t
	{
		public UInt16 includeInAvg;
		public UInt16 position;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
		public Rt60SampleData_t[] data;
	}
}
