/*
 * Names two averaging choices, with ENERGY as 0 and RMS as 1.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	public enum AVERAGING : int {
		ENERGY,
		RMS
	}
}
