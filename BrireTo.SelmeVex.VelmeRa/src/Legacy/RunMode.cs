namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	/// <summary>
	/// Stored mode codes, 0 to 5.
	/// </summary>
	public enum RunMode
	{
		Manual = 0,
		Timed = 1,
		Stable = 2,
		Continuous = 3,
		// single reverberation cycle
		SingleBlock = 4,
		// Daily mode
		Daily = 5
	}
}
