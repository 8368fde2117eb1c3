/*
 * Selects an output signal: two AC kinds, or DC RMS, min, max or peak, each plain or summed.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum AcDcOut
	{
		AC_Weighted, AC_Bandlimit,
		DC_Rms, DC_Min, DC_Max, DC_Peak,
		DC_RmsSum, DC_MinSum, DC_MaxSum, DC_PeakSum,
	}
}
