/*
 * Display column description: record type, label text, units and format id.
 */
using System;
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60ColInfo_t
{
	public Rt60RecType id;

	public string str;

	public string units;

	public FormatType fmtId;
}
