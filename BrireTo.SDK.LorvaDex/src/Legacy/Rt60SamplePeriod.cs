/*
 * Sample period choices as indices 0 to 3, running from 2.5 ms up to 20 ms.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60SamplePeriod
{
	P2500us,
	P5ms,
	P10ms,
	P20ms
}
