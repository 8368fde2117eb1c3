using BrireTo.SDK.LorvaDex.Core;

namespace BrireTo.SDK.ObviRa
{
	/// <summary>
	/// The 831C's reported meter state ("meterstate"/"uimeterstate" in its status), a different
	/// word from LorvaDex's CoreState. M831CMeterModel casts the run-like members straight to
	/// RunState, so they take RunState's numbers; the power and battery states follow.
	/// </summary>
	public enum CoreState
	{
		DataUnsaved = (int)RunState.Stopped,
		DataReset = (int)RunState.StopReset,
		DataStored = (int)RunState.StopStored,
		Running = (int)RunState.Running,
		Armed = (int)RunState.Armed,
		Ending = (int)RunState.Ending,
		PowerDown = 100,
		Active,
		Halted,
		Removed,
		Charging,
		Discharging,
	}
}
