/*
 * Sixteen-byte header of four uints, laid out like RA_Common_t but with flags where that struct
 * holds numFreqBands.
 */
using System;
using System.Runtime.InteropServices;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
[StructLayout(LayoutKind.Sequential, Pack = 0)]
public struct RA_Header_t
{
	public uint totalCount;

	public uint averageCount;

	public uint flags;

	public uint positions;
}
