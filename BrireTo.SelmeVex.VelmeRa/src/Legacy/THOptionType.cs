namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	/// <summary>
	/// dB is 1, and the rest follow implicitly: FullOctave 2, ThirdOctave 3, Normal 4.
	/// </summary>
	public enum THOptionType
	{
		dB = 1,
		FullOctave,
		ThirdOctave,
		//Specifically for the the special processing code, "processValuesBase"
		Normal
	}
}
