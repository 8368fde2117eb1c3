/*
 * Two-value choice: None is 0 and Peak is 1.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum StorePeakEn
	{
		None = 0,
		Peak = 1
	}
}
