/*
 * Run-state bits that can be combined: the low group, 0x1 to 0x200, covers running, paused,
 * post-event and restart states, and the top byte covers power-on and data conditions.
 */
using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
	[Flags]
	public enum RunFlags : uint
	{
		None = 0x0,
		Running = 0x1,
		PostReset = 0x2,
		PostRun = 0x4,
		PostStop = 0x8,
		PostStopInsideApp = 0x10,
		SoundRecord = 0x20,
		InstrumentRestartWd = 0x40,
		InstrumentRestart = 0x80,
		PostPause = 0x100,
		Paused = 0x200,
		/// <summary>
		/// The values 0x400 through 0x800000 are unassigned, and the second group starts at bit 24.
		/// </summary>
		PoweringOn = 0x1000000,
		DataOverrunSlm = 0x2000000,
		DataOverrunFft = 0x4000000,
		DataWait = 0x8000000,
		DataReset = 0x10000000,
		DataStored = 0x20000000,
		RecordMessage = 0x40000000,
		/// <summary>
		/// DataValid is bit 31, so this value fits only because the enum is backed by uint.
		/// </summary>
		DataValid = 0x80000000
	}
}
