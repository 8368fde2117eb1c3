/*
 * Holds four unsigned point positions for one decay, declared in the same order that Rt60DataPoint
 * numbers them.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60DataLimits_t
	{
		public uint startPoint;
		public uint twentydBPoint;
		public uint thirtydBPoint;
		public uint stopPoint;
	}
}
