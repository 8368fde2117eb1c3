/*
 * Band choice for RT60: Off, full octave, third octave, or Both.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Rt60Bandwidth
{
	Off,
	FullOctave,
	ThirdOctave,
	Both
}
