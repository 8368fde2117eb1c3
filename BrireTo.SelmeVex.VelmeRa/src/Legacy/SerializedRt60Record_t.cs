/*
 * Serialized counterpart of Rt60Record_t, holding the serialized average and the serialized sample
 * limits.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable()]
	public struct SerializedRt60Record_t
	{
		public MeasureSubType recType;
		public SerializedRt60Average_t stAvg;
		public SerializedRt60SampleLimits_t stSpl;
	}
}
