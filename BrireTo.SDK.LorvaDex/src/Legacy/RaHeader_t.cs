/*
 * Sixteen-byte RT60 average header with explicit offsets, embedded in Rt60Average_t and
 * SerializedRt60Average_t.
 */
using System;
using System.Runtime.InteropServices;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[StructLayout(LayoutKind.Explicit)]
[Serializable]
public struct RaHeader_t : ISupportByteArrayConversion
{
	[FieldOffset(0)]
	public uint totalCount;

	[FieldOffset(4)]
	public uint avgCount;

	[FieldOffset(8)]
	public uint freqBands;

	/// <summary>
	/// flags shares offset 8 with freqBands, so writing either field changes the other.
	/// </summary>
	[FieldOffset(8)]
	public uint flags;

	[FieldOffset(12)]
	public uint positions;
}
