/*
 * Bundles a record's MeasureSubType with its average block and its per-sample limits.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60Record_t
	{
		public MeasureSubType recType;
		public Rt60Average_t stAvg;
		public Rt60SampleLimits_t stSpl;
	}
}
