/*
 * Sample-rate choices as indices: 0 to 3 run from 48 kHz down to 8 kHz, and 51.2 kHz is 4.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum SampleRate
{
	SR48KHz,
	SR24KHz,
	SR16KHz,
	SR8KHz,
	SR51_2KHz
}
