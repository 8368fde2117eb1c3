/*
 * Selects the RT60 method: Impulse is 0 and Interrupted is 1.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum Rt60Method
	{
		Impulse = 0,
		Interrupted = 1
	}
}
