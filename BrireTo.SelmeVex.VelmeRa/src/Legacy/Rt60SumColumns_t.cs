/*
 * Holds a summary type code, a column count and the ordered column placements.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60SumColumns_t
	{
		public int sumType;
		public int colCnt;
		public Rt60ColOrder_t[] colOrder;
	}
}
