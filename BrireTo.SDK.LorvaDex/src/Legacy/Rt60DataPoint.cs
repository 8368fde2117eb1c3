/*
 * Names the four points of Rt60DataLimits_t by index, 0 to 3, in field order.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60DataPoint
{
	Start = 0,
	P20dB = 1,
	P30dB = 2,
	Stop = 3
}
