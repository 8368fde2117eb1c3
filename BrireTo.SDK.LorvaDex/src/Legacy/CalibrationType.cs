namespace BrireTo.SDK.LorvaDex.Legacy
{
	/// <summary>
	/// Unknown is 0, the default.
	/// </summary>
	public enum CalibrationType
	{ 
		Unknown, 
		Normal, 
		CalCheck,
		/// <summary>
		/// A calibration read from a Spartan meter's calibration history (scale from its Sens). One of
		/// the device's calibration types (SlmConstants.CalTypes); GetCalOffset gives 0 for it.
		/// </summary>
		CAL_TYPE_ZSCALE2
	}
}
