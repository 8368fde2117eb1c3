using System;

namespace BrireTo.SDK.LorvaDex.Legacy;

[Flags]
public enum RunFlags : uint
{
	/// <summary>
	/// The low bits describe run state. The bits from 0x1000000 upward describe data state; the
	/// 831C's own run bits follow from 0x400. Combine the bits with OR and test them with masks.
	/// </summary>
	None = 0x0u,
	Running = 0x1u,
	PostReset = 0x2u,
	PostRun = 0x4u,
	PostStop = 0x8u,
	PostStopInsideApp = 0x10u,
	SoundRecord = 0x20u,
	InstrumentRestartWd = 0x40u,
	InstrumentRestart = 0x80u,
	PostPause = 0x100u,
	Paused = 0x200u,
	PoweringOn = 0x1000000u,
	DataOverrunSlm = 0x2000000u,
	DataOverrunFft = 0x4000000u,
	DataWait = 0x8000000u,
	DataReset = 0x10000000u,
	DataStored = 0x20000000u,
	RecordMessage = 0x40000000u,
	/// <summary>
	/// DataValid is the top bit of the uint.
	/// </summary>
	DataValid = 0x80000000u,
	/// <summary>
	/// Run-flag bits the 831C decodes (M831CMeterModel.GetMeterRunState); no file states their
	/// values, so they take the next free bits from 0x400.
	/// </summary>
	RunArmed = 0x400u,
	EndingDelay = 0x800u,
	ChargerPresent = 0x1000u,
	DataHasStoredEvents = 0x2000u,
	DataResetOnPowerUp = 0x4000u
}
