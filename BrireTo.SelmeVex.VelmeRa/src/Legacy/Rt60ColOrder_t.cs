/*
 * Places one RT60 column by its record type, with separate alignment codes for the header and for
 * the data.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60ColOrder_t
	{
		public Rt60RecType id;
		public UInt32 headerAlign;
		public UInt32 dataAlign;
	}
}
