/*
 * Noise choice: 0 turns it off, and 1 and 2 select White or Pink.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60NoiseType
	{
		Off = 0,
		White = 1,
		Pink = 2
	}
}
