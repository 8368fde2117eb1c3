/*
 * Packs an event into one 16-bit code: the low byte (ActionMask) says what happened and the high
 * byte (CauseMask) says why. Later groups reuse high-byte values for event, marker and time-sync
 * subtypes.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
	public enum ActionCause : ushort
	{
		ActionStop = 0x0001,
		ActionRun = 0x0002,
		ActionPause = 0x0004,
		ActionResume = 0x0008,
		ActionVoice = 0x0010,
		ActionAudio = 0x0020,
		ActionCal = 0x0040,
		ActionReset = 0x0080,
		/// <summary>
		/// From here the low byte counts upward instead of using one bit per action, so all of
		/// these share bit 0x80 with ActionReset.
		/// </summary>
		ActionGpsSync = 0x0081,
		ActionBackErase = 0x0082,
		ActionMarker = 0x0083,
		ActionCalChange = 0x0084,
		ActionPreampOff = 0x0085,
		ActionPreampOn = 0x0086,
		ActionFileAvg = 0x0087,
		ActionWatchdog = 0x0088,
		ActionUsbFault = 0x0089,
		ActionPanic = 0x008A,
		ActionChargeFault = 0x008B,
		ActionNtpSync = 0x008C,
		ActionTimeChange = 0x008D,
		ActionBufferOverflow = 0x008E,
		/// <summary>
		/// Masking keeps the run bit but drops the pause, resume and voice bits: ActionRunRaL1
		/// 0x0006 &amp; 0x00E3 = 0x0002, which is ActionRun, and the other room-acoustics run codes
		/// reduce the same way.
		/// </summary>
		ActionRunMask = 0x00E3,
		ActionRunRaL1 = 0x0006,
		ActionRunRaL2 = 0x000A,
		ActionRunRaB2 = 0x000E,
		ActionRunRaT2 = 0x0012,
		ActionRunRaTh = 0x0016,
		ActionMask = 0x00ff,

		CauseKey = 0x0100,
		CauseIO = 0x0200,
		CauseTimer = 0x0400,
		/// <summary>
		/// Not single bits: 0x0500 and 0x0600 equal CauseTimer combined with CauseKey or CauseIO.
		/// </summary>
		CauseSchedule = 0x0500,
		CauseTrigger = 0x0600,
		CausePower = 0x0800,
		CauseMemory = 0x1000,
		CausePreampConnect = 0x2000,
		CausePreampDisconnect = 0x4000,
		CauseStable = 0x8000,
		/// <summary>
		/// From 0x8100 on, the high byte counts upward with the CauseStable bit set.
		/// </summary>
		Cause831IntEt = 0x8100,
		CauseAnalogModem = 0x8200,
		CauseCounterWrap = 0x8300,
		CauseInternalFault = 0x8400,
		CauseMeterUpdate = 0x8500,
		CauseChargeTempFault = 0x8600,
		CauseChargeVoltageFault = 0x8700,
		CauseBatteryTypeFault = 0x8800,
		CauseChargeCurrentFault = 0x8900,
		CauseMemoryDisconnect = 0x8A00,
		CauseMask = 0xff00,

		/// <summary>
		/// These carry the same numbers as CauseKey, CauseIO and CauseTimer, so duplicate names
		/// share one value and Enum.ToString may return either name.
		/// </summary>
		CauseSREvent = 0x0100,
		CauseSRMeasurement = 0x0200,
		CauseSRTimeHistory = 0x0400,

		CauseMarker1 = 0x0100,
		CauseMarker2 = 0x0200,
		CauseMarker3 = 0x0300,
		CauseMarker4 = 0x0400,
		CauseMarker5 = 0x0500,
		CauseMarker6 = 0x0600,
		CauseMarker7 = 0x0700,
		CauseMarker8 = 0x0800,
		CauseMarker9 = 0x0900,
		CauseMarker10 = 0x0A00,

		CauseTimeSyncPositive = 0x0100,
		CauseTimeSyncNegative = 0x0200,
	}
}
