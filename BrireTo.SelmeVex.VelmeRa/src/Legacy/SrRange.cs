/*
 * Two-level range selector: Low is 0 and High is 1.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SrRange
	{
		Low = 0,
		High = 1
	}
}
