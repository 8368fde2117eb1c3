/*
 * Flag set of purchasable instrument options held in a uint. Most members own one bit, so options
 * are combined with OR and tested with a mask or HasFlag. The last two members reuse bits that
 * other members already own.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Flags]
public enum PurchasedOption : uint
{
	ThirdOctave = 0x1u,
	FullOctave = 0x2u,
	Message = 0x4u,
	Audio = 0x8u,
	Events = 0x10u,
	DataLogging = 0x20u,
	Dose = 0x40u,
	AnyData = 0x80u,
	Intervals = 0x100u,
	Weather = 0x200u,
	Community = 0x400u,
	Gps = 0x800u,
	HSLog = 0x1000u,
	Env = 0x2000u,
	Fst = 0x4000u,
	Wireless = 0x8000u,
	Analog = 0x10000u,
	Rooms = 0x20000u,
	QcTonality = 0x40000u,
	RT60 = 0x80000u,
	Fft = 0x100000u,
	RS232 = 0x200000u,
	FileAveraging = 0x400000u,
	NF30Stats = 0x800000u,
	FastWeather = 0x1000000u,
	TouchScreen = 0x2000000u,
	AudiometerCal = 0x4000000u,
	PTBInfo = 0x8000000u,
	Scheduling = 0x10000000u,
	/// <summary>
	/// Comm is 32768, which is 0x8000, the same bit as Wireless, so testing either name tests that
	/// one bit.
	/// </summary>
	Comm = 32768u,
	/// <summary>
	/// Modem is 2162688 (0x210000), the OR of RS232 (0x200000) and Analog (0x10000), so
	/// HasFlag(Modem) is true only when both bits are set.
	/// </summary>
	Modem = 2162688u
}
