/*
 * Series selector: RMS is 0, Peak is 1 and Max is 2.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum SeriesName
	{
		RMS = 0,
		Peak = 1,
		Max = 2
	}
}
