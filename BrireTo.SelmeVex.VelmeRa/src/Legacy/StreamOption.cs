/*
 * One bit per stream option: A, C and Z each have Leq, Peak and Slow, Fast and Impl SPL bits (0x1
 * to 0x4000), followed by Oba, Flags, W SPL, Tms and environmental bits up to 0x4000000.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum StreamOption : uint
	{
		ALeq = 0x1,
		APeak = 0x2,
		ASlowSpl = 0x4,
		AFastSpl = 0x8,
		AImplSpl = 0x10,
		CLeq = 0x20,
		CPeak = 0x40,
		CSlowSpl = 0x80,
		CFastSpl = 0x100,
		CImplSpl = 0x200,
		ZLeq = 0x400,
		ZPeak = 0x800,
		ZSlowSpl = 0x1000,
		ZFastSpl = 0x2000,
		ZImplSpl = 0x4000,
		ObaLeq11 = 0x8000,
		ObaSpl11 = 0x10000,
		ObaLeq13 = 0x20000,
		ObaSpl13 = 0x40000,
		Flags = 0x80000,
		WSlowSpl = 0x100000,
		WFastSpl = 0x200000,
		WImplSpl = 0x400000,
		Tms = 0x800000,
		Wind = 0x1000000,
		TempHumidityPressure = 0x2000000,
		Precip = 0x4000000
	}
}
