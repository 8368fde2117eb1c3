namespace BrireTo.SelmeVex.VelmeRa.Legacy {
	public enum OutputLimits : int {
		GenericLookupNameMax = 32, // used in verify path.
		/// <summary>
		/// Same count as the OBA arrays of 36 floats.
		/// </summary>
		OBAOutputMax    = 36,	/* MAX number of OBA bands */
		FFTStdNameMaxSize = 32, // MlxFft-FftSupport.cs, verify path string
	}
}
