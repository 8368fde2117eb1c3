/*
 * Numbers columns differently from Rt60RecType because it has one Cu instead of a Cu in each
 * group, so for example T30 is 9 here but 10 there; from 8 upward, a plain cast between the two
 * names a different column.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SerializedRt60RecType
	{
		Freq = 0,
		Leq = 1,
		Lmax = 2,
		Lbk = 3,
		T20 = 4,
		BtT20 = 5,
		BkT20 = 6,
		CoT20 = 7,
		SdT20 = 8,
		T30 = 9,
		BtT30 = 10,
		BkT30 = 11,
		CoT30 = 12,
		SdT30 = 13,
		Cu = 14,
		Edt = 15,
		Max = 16
	}
}
