/*
 * Full RT60 record laid out in sequence: a MeasureSubType tag, then an Rt60Average_t, then an
 * Rt60SampleLimits_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[StructLayout(LayoutKind.Sequential)]
[Serializable]
public struct Rt60Record_t : ISupportByteArrayConversion
{
	public MeasureSubType recType;

	public Rt60Average_t stAvg;

	public Rt60SampleLimits_t stSpl;
}
