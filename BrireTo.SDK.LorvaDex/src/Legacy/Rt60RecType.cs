namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The 17 members before Max match the 17 entries in Rt60Sample_t.data. Adding a member changes
/// that relationship.
/// </summary>
public enum Rt60RecType
{
	Freq,
	Leq,
	Lmax,
	Lbk,
	T20,
	BtT20,
	BkT20,
	CoT20,
	CuT20,
	SdT20,
	T30,
	BtT30,
	BkT30,
	CoT30,
	CuT30,
	SdT30,
	Edt,
	Max,
	/// <summary>
	/// The band-label row (Freq): a column order's slot that the band label fills.
	/// </summary>
	NONE = Freq
}
