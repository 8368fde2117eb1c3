/*
 * First 32-bit item word, using all 32 bits: bits 0 to 9 are general items, A items are in bits 10
 * to 20 and C items in bits 21 to 31. Each item is one bit, so items combine with | and are tested
 * with &.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum THOptions1 : uint
	{
		ID_TH_LEQ = (1u << 0),
		ID_TH_LPEAK = (1u << 1),
		ID_TH_SPL = (1u << 2),
		ID_TH_LMAX = (1u << 3),
		ID_TH_LMIN = (1u << 4),
		ID_TH_LTM5 = (1u << 5),
		ID_TH_LTWA1 = (1u << 6),
		ID_TH_LTWA2 = (1u << 7),
		ID_TH_LTWA3 = (1u << 8),
		ID_TH_LTWA4 = (1u << 9),
		/// <summary>
		/// Both the A and C groups hold Leq and Peak followed by Spl, Max and Min triples for Slow,
		/// Fast and Impl, which is 11 bits each.
		/// </summary>
		ID_TH_ALEQ = (1u << 10),
		ID_TH_APEAK = (1u << 11),
		ID_TH_ASLOWSPL = (1u << 12),
		ID_TH_ASLOWMAX = (1u << 13),
		ID_TH_ASLOWMIN = (1u << 14),
		ID_TH_AFASTSPL = (1u << 15),
		ID_TH_AFASTMAX = (1u << 16),
		ID_TH_AFASTMIN = (1u << 17),
		ID_TH_AIMPLSPL = (1u << 18),
		ID_TH_AIMPLMAX = (1u << 19),
		ID_TH_AIMPLMIN = (1u << 20),
		ID_TH_CLEQ = (1u << 21),
		ID_TH_CPEAK = (1u << 22),
		ID_TH_CSLOWSPL = (1u << 23),
		ID_TH_CSLOWMAX = (1u << 24),
		ID_TH_CSLOWMIN = (1u << 25),
		ID_TH_CFASTSPL = (1u << 26),
		ID_TH_CFASTMAX = (1u << 27),
		ID_TH_CFASTMIN = (1u << 28),
		ID_TH_CIMPLSPL = (1u << 29),
		ID_TH_CIMPLMAX = (1u << 30),
		/// <summary>
		/// Bit 31 fits only because the enum is backed by uint.
		/// </summary>
		ID_TH_CIMPLMIN = (1u << 31)
	}

}
