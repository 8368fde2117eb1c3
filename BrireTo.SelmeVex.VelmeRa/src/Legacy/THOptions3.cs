/*
 * Third item word, using bits 0 to 22 only: gust and ADC min and max, wind direction, weather, W
 * SPL, six Ln items and running Leq.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum THOptions3 : uint
	{
		ID_TH_GUSTSPEED = (1u << 0),
		ID_TH_ADC1MAX = (1u << 1),
		ID_TH_ADC1MIN = (1u << 2),
		ID_TH_ADC2MAX = (1u << 3),
		ID_TH_ADC2MIN = (1u << 4),
		ID_TH_ADC3AVG = (1u << 5),
		ID_TH_ADC3MAX = (1u << 6),
		ID_TH_ADC3MIN = (1u << 7),
		ID_TH_AVG_WIN_DIR = (1u << 8),
		ID_TH_WEATHER5 = (1u << 9),
		ID_TH_WEATHER6 = (1u << 10),
		ID_TH_DUR_FRAC = (1u << 11),
		ID_TH_WSLOWSPL = (1u << 12),
		ID_TH_WFASTSPL = (1u << 13),
		ID_TH_WIMPLSPL = (1u << 14),
		ID_TH_WIMPLMINUSLEQ = (1u << 15),
		ID_TH_LN1 = (1u << 16),
		ID_TH_LN2 = (1u << 17),
		ID_TH_LN3 = (1u << 18),
		ID_TH_LN4 = (1u << 19),
		ID_TH_LN5 = (1u << 20),
		ID_TH_LN6 = (1u << 21),
		/// <summary>
		/// ID_TH_LN_ENABLES is a mask rather than an item: bits 16 to 21 together, 0x3F0000, so a
		/// nonzero (value &amp; ID_TH_LN_ENABLES) means at least one Ln item is set.
		/// </summary>
		ID_TH_LN_ENABLES = (ID_TH_LN1 | ID_TH_LN2 | ID_TH_LN3 | ID_TH_LN4 | ID_TH_LN5 | ID_TH_LN6),
		/// <summary>
		/// Running Leq takes bit 22, outside the mask, so the mask still covers only the six Ln
		/// bits.
		/// </summary>
		ID_TH_RUNNING_LEQ = (1u << 22)
	}
}
