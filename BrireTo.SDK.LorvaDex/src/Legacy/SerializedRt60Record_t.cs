/*
 * Serialized counterpart of Rt60Record_t: the same MeasureSubType tag, then the serialized average
 * and the serialized sample-limits structs, in that order.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct SerializedRt60Record_t : ISupportByteArrayConversion
{
	public MeasureSubType recType;

	public SerializedRt60Average_t stAvg;

	public SerializedRt60SampleLimits_t stSpl;
}
