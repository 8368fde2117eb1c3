/*
 * Run states for Spartan meters, where a lock flag is combined with the basic states.
 */
using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.ObviRa.Base
{
	public enum SpartanRunState
	{
		Reset = 0,
		Stop = 1,
		Pause = 2,
		Run = 3,
		Calibrating = 4,
		Powering_On = 5,
		Initializing = 6,
        Error = 7,
        Store = 8,
		Upgrading = 9,
		/// <summary>
		/// The lock flag is OR-ed onto a state: RunLocked is 0x10 | 3, which is 0x13 (19). Because
		/// Reset is 0, LockedReset equals LockedBit (16).
		/// </summary>
		LockedBit = 0x10,
		LockedReset = LockedBit,
		StopLocked = (LockedBit | Stop),
		PauseLocked = (LockedBit | Pause),
		RunLocked = (LockedBit | Run),
	}
}
