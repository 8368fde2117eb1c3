namespace BrireTo.SDK.LorvaDex.Legacy
{
	/// <summary>
	/// Unknown is 0, the default.
	/// </summary>
	public enum CalibrationType
	{ 
		Unknown, 
		Normal, 
		CalCheck
	}
}
