/*
 * Zero-based indexes for 36 third-octave bands, from 6.3 Hz (0) to 20 kHz (35), where an
 * underscore stands for a decimal point, as in F12_5. Each decade spans ten indexes, so F10 is 2,
 * F100 is 12 and F1000 is 22.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	public enum ThirdOctaveSpectralIndex
	{
		F6_3 = 0,
		F8 = 1,
		F10 = 2,
		F12_5 = 3,
		F16 = 4,
		F20 = 5,
		F25 = 6,
		F31_5 = 7,
		F40 = 8,
		F50 = 9,
		F63 = 10,
		F80 = 11,
		F100 = 12,
		F125 = 13,
		F160 = 14,
		F200 = 15,
		F250 = 16,
		F315 = 17,
		F400 = 18,
		F500 = 19,
		F630 = 20,
		F800 = 21,
		F1000 = 22,
		F1250 = 23,
		F1600 = 24,
		F2000 = 25,
		F2500 = 26,
		F3150 = 27,
		F4000 = 28,
		F5000 = 29,
		F6300 = 30,
		F8000 = 31,
		F10000 = 32,
		F12500 = 33,
		F16000 = 34,
		F20000 = 35
	}

}
