/*
 * Summary selections starting with All at 0; Max, value 6, equals the count of members before it.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RaSummaryType
{
	All,
	T20,
	T30,
	L1,
	L2,
	B2,
	Max
}
