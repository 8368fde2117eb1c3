namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	/// <summary>
	/// The values are stored codes, so existing ones must not be renumbered.
	/// </summary>
	public enum Rt60MeasurementGrade
	{
		Precision12x3 = 0,
		Precision36x1 = 1,
		Engineering6x2 = 2,
		Engineering12x1 = 3,
		Survey = 4,
		Unqualified = 5,
		// The FFT bin size is larger than the smallest frequency band
		InvalBand = 6,
		// The FFT bin size is larger than the lowest frequency of the smallest frequency band
		InvalFreq = 7,
		Unqualified3rdOctave12x1 = 8,
		Unqualified3rdOctave6x2 = 9,
		InvalFreq3rdOctave12x1 = 10,
		//invalid if frequency bandwidths are smaller than FFT bin size (if so, higher frequency bands grades go to "unqualified")
		InvalFreq3rdOctave6x2 = 11,
		//invalid if center frequency is less than 3/2 FFT bin size
		Max
	}
}
