/*
 * Record types that differ from Rt60RecType: a single Cu replaces CuT20 and CuT30, so Max is 16.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SerializedRt60RecType
{
	Freq,
	Leq,
	Lmax,
	Lbk,
	T20,
	BtT20,
	BkT20,
	CoT20,
	SdT20,
	T30,
	BtT30,
	BkT30,
	CoT30,
	SdT30,
	Cu,
	Edt,
	Max
}
