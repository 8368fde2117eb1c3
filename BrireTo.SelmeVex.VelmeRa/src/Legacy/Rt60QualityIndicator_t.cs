/*
 * Five float quality figures: a single Cu, plus NL and SD values for both T20 and T30.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Serializable]
	public struct Rt60QualityIndicator_t
	{
		public float Cu;
		public float NL_T20;
		public float NL_T30;
		public float SD_T20;
		public float SD_T30;
	}
}
