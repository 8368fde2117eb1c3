/*
 * Same five members with the same values as SampleRate.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SamplingRate
{
	SR48KHz,
	SR24KHz,
	SR16KHz,
	SR8KHz,
	SR51_2KHz
}
