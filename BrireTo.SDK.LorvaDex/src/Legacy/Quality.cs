/*
 * Data quality grades with explicit values that skip 3, so Undetermined is 4.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Quality
{
	Good = 0,
	Fair = 1,
	Poor = 2,
	Undetermined = 4
}
