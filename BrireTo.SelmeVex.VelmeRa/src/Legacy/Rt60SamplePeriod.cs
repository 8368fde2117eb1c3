/*
 * Period codes 0 to 3, and each step doubles the period: 2.5 ms, 5 ms, 10 ms, 20 ms.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60SamplePeriod
	{
		P2500us = 0,
		P5ms = 1,
		P10ms = 2,
		P20ms = 3
	}
}
