/*
 * Noise source selection with explicit values: Off is 0, White is 1 and Pink is 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60NoiseType
{
	Off = 0,
	White = 1,
	Pink = 2
}
