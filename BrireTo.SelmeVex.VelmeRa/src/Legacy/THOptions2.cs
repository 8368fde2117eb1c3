/*
 * Second item word, with all 32 bits used: Z items are in bits 0 to 10, power, temperature,
 * weather, ADC and C-minus-A items in bits 11 to 20, and Oba items in bits 21 to 31.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum THOptions2 : uint
	{
		ID_TH_ZLEQ = (1u << 0),
		ID_TH_ZPEAK = (1u << 1),
		ID_TH_ZSLOWSPL = (1u << 2),
		ID_TH_ZSLOWMAX = (1u << 3),
		ID_TH_ZSLOWMIN = (1u << 4),
		ID_TH_ZFASTSPL = (1u << 5),
		ID_TH_ZFASTMAX = (1u << 6),
		ID_TH_ZFASTMIN = (1u << 7),
		ID_TH_ZIMPLSPL = (1u << 8),
		ID_TH_ZIMPLMAX = (1u << 9),
		ID_TH_ZIMPLMIN = (1u << 10),
		ID_TH_BATTERY = (1u << 11),
		ID_TH_EXTPOWER = (1u << 12),
		ID_TH_INTTEMP = (1u << 13),
		ID_TH_2102TEMPERATURE = (1u << 14),
		ID_TH_2102HUMIDITY = (1u << 15),
		ID_TH_WINDSPD = (1u << 16),
		ID_TH_GUSTDIR = (1u << 17),
		ID_TH_ADC1AVG = (1u << 18),
		ID_TH_ADC2AVG = (1u << 19),
		ID_TH_CMINUSA = (1u << 20),
		/// <summary>
		/// Bits 21 to 23 carry _UNUSED names but still take their positions, so the later Oba bits
		/// keep their values.
		/// </summary>
		ID_TH_OBALEQ_UNUSED = (1u << 21),
		ID_TH_OBALMAX_UNUSED = (1u << 22),
		ID_TH_OBASPL_UNUSED = (1u << 23),
		/// <summary>
		/// The Oba items form two sets of Spl, Leq, Max and Min, with the 11 suffix in bits 24 to
		/// 27 and the 13 suffix in bits 28 to 31.
		/// </summary>
		ID_TH_OBASPL11 = (1u << 24),
		ID_TH_OBALEQ11 = (1u << 25),
		ID_TH_OBAMAX11 = (1u << 26),
		ID_TH_OBAMIN11 = (1u << 27),
		ID_TH_OBASPL13 = (1u << 28),
		ID_TH_OBALEQ13 = (1u << 29),
		ID_TH_OBAMAX13 = (1u << 30),
		ID_TH_OBAMIN13 = (1u << 31)
	}

}
