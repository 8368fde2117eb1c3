/*
 * One summary column: its record type together with a header alignment value and a data alignment
 * value.
 */
using System;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60ColOrder_t : ISupportByteArrayConversion
{
	public Rt60RecType id;

	public uint headerAlign;

	public uint dataAlign;
}
