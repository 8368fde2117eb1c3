/*
 * Numbers the four Rt60DataLimits_t fields 0 to 3 in their declared order, so a value can pick one
 * of them by position.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60DataPoint
	{
		Start = 0,
		P20dB = 1,
		P30dB = 2,
		Stop = 3
	}
}
