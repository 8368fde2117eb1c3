namespace BrireTo.SDK.ObviRa
{
	/// <summary>
	/// Command and key ids sent with sendCommand / sendKeyCommand. The values are the ones the SLM
	/// and HVM models send for the same actions (SlmMeterModelBase, HvmMeterModelBase); Format2 is
	/// the HVM200 format id G4's meter view sends.
	/// </summary>
	public enum LDKeyCodes
	{
		Reset = 1,
		Store = 55,
		Pause = 56,
		MeasureHoriz = 256,
		Standby = 257,
		Format = 37136,
		Restore = 37145,
		Format2 = 0x40021,
	}
}
