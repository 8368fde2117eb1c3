/*
 * Holds a slope, an intercept and the resulting RT60 decay for each of three fits, T20, T30 and
 * Edt, as nine floats in that fixed order.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60Data_t
	{
		public float slopeT20;
		public float interceptT20;
		public float rt60DecayT20;
		public float slopeT30;
		public float interceptT30;
		public float rt60DecayT30;
		public float slopeEdt;
		public float interceptEdt;
		public float rt60DecayEdt;
	}
}
