/*
 * Decay metric choice: T20 is 0 and T30 is 1, then T10 is 2 and EDT is 3.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60Metric
{
	T20,
	T30,
	T10,
	EDT
}
