/*
 * Numbers 17 RT60 record columns from 0 to 16, and each of the T20 and T30 groups has its own Cu
 * entry.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60RecType
	{
		Freq = 0,
		Leq = 1,
		Lmax = 2,
		Lbk = 3,
		T20 = 4,
		BtT20 = 5,
		BkT20 = 6,
		CoT20 = 7,
		CuT20 = 8,
		SdT20 = 9,
		T30 = 10,
		BtT30 = 11,
		BkT30 = 12,
		CoT30 = 13,
		CuT30 = 14,
		SdT30 = 15,
		Edt = 16,
		/// <summary>
		/// Max equals the number of record types, 17, which is the same count as the inline data
		/// array in Rt60Sample_t.
		/// </summary>
		Max = 17
	}
}
