namespace BrireTo.SDK.TelvoTec.SpartanFileParsers
{
	/// <summary>
	/// Value type of one entry of the range data block: an identifier, this type, then the floats
	/// it announces. No file of the suite states the numbers; they follow the order in which the
	/// overall parsers test the types.
	/// </summary>
	public enum SpartanRangeDataValueType : ushort
	{
		Overload,
		NoiseFloorDb,
		BelowRangeLimitDb,
		NoiseFloorDbUpperLowerOctave,
	}
}
