/*
 * Values are implicit, 0 to 15, and the periods below 20 ms come last (13 to 15), so value order
 * is not duration order.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum StreamHistoryPeriod
	{
		P20ms,
		P50ms,
		P100ms,
		P200ms,
		P500ms,
		P1s,
		P2s,
		P5s,
		P10s,
		P15s,
		P20s,
		P30s,
		P1m,
		P2500us,
		P5ms,
		P10ms,
	}
}
