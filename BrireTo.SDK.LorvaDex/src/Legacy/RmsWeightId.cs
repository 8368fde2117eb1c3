/*
 * Byte-sized weighting ids that start at 1, so the value 0 matches no member.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RmsWeightId : byte
{
	A = 1,
	C = 2,
	Z = 3
}
