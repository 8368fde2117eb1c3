/*
 * Per-band Schroeder curves and regression lines, held in arrays with no marshaling size.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public struct Rt60CalcLines_t
{
	public Rt60TimeSample_t[] schroederByFreq;

	public Rt60TimeSample_t[] regressionLineByFreq;
}
