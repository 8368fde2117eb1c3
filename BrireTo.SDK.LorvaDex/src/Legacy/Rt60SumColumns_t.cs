/*
 * Summary layout: an int type, an int column count and the column-order array.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Serializable]
public struct Rt60SumColumns_t
{
	public int sumType;

	public int colCnt;

	public Rt60ColOrder_t[] colOrder;
}
