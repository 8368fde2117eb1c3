/*
 * Red is -1, so numeric order runs Red < Yellow < Green and a larger value means a better
 * indicator.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60QualityIndicator
	{
		Red = -1,
		Yellow = 0,
		Green = 1
	}
}
