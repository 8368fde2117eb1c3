/*
 * Random-incidence correction choices; Count is 10, the number of members before it.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum RandomCorrection
{
	Off,
	RI2FF,
	FF2RI,
	FF2RI_2106_8,
	FF2FF_2106_8,
	FF290_2106_8,
	FF2RI_2116,
	FF2FF_2116,
	FF290_2116,
	P12RI,
	Count
}
