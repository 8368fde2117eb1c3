/*
 * Sequential header of four uints, sixteen bytes in all, that leads Rt60_AverageT2_t as its com
 * field.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential)]
public struct RA_Common_t
{
	public uint totalCount;

	public uint averageCount;

	public uint numFreqBands;

	public uint positions;
}
