/*
 * Pairs an RT60 record type with its column label, its units text and a format id.
 */
using BrireTo.SelmeVex.VelmeRa.Core;
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60ColInfo_t
	{
		public Rt60RecType id;
		public string str;
		public string units;
		public FormatType fmtId;
	}
}
