/*
 * Starts at 1, so One, Two and Three are 1, 2 and 3, and 0 has no name.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum THOptionFlag
	{
		One = 1,
		Two,
		Three
	}
}
