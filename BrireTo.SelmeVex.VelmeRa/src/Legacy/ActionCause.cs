using System;

namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    //
    // Event record split into 'action' and 'cause'
    //
    public enum ActionCause : UInt16
    {
        //
        // Actions
        //
        ActionStop = 0x0001,
        /// <summary>
        /// The low byte holds the action. Codes 0x81 to 0x8D are whole values, so compare (value
        /// &amp; ActionMask) exactly rather than testing bits.
        /// </summary>
        ActionRun = 0x0002,
        ActionPause = 0x0004,
        ActionResume = 0x0008,
        ActionVoice = 0x0010,
        ActionAudio = 0x0020,
        ActionCal = 0x0040,
        ActionReset = 0x0080,
        ActionGpsSync = 0x0081,		// GPS sync w/ autorun off
        ActionBackErase = 0x0082,		// erase backup battery was done
        ActionMarker = 0x0083,		// Marker pushed
        ActionCalChange = 0x0084,		// due to cal transition
        ActionPreampOff = 0x0085,		// preamp was turned off
        ActionPreampOn = 0x0086,		// preamp was turned on
        ActionFileAvg = 0x0087,		// Time history file average period changed
        ActionWatchdog = 0x0088,		// Watch dog was detected
        ActionUsbFault = 0x0089,      // User shutdown for USB error
        ActionPanic = 0x008A,         // Too many USB network panics in a row
        ActionChargeFault = 0x008B,      // Charging was stopped due to battery fault
        ActionNtpSync = 0x008C,			// NTP sync w/ autorun off
        ActionTimeChange = 0x008D,		// Large change in system time

        /// <summary>
        /// Run variants pass this mask unchanged in their Run bit. For example, RaL1 0x06 &amp;
        /// 0xE3 = 0x02.
        /// </summary>
        ActionRunMask = 0x00E3,
        /// <summary>
        /// The reverb variants reuse the Pause, Resume and Voice bits, so 0x06 means RaL1 only
        /// alongside Run.
        /// </summary>
        ActionRunRaL1 = (ActionRun | 0x0004),
        ActionRunRaL2 = (ActionRun | 0x0008),
        ActionRunRaB2 = (ActionRun | 0x0004 | 0x0008),
        ActionRunRaT2 = (ActionRun | 0x0010),
        ActionRunRaTh = (ActionRun | 0x0004 | 0x0010),
        ActionMask = 0x00FF,
        //
        // Causes
        //
        CauseKey = 0x0100,
        CauseIO = 0x0200,
        CauseTimer = 0x0400,
        /// <summary>
        /// Schedule and Trigger add a bit to CauseTimer, so a plain bit test for Timer also matches
        /// them.
        /// </summary>
        CauseSchedule = (CauseTimer | 0x0100),
        CauseTrigger = (CauseTimer | 0x0200),
        CausePower = 0x0800,
        CauseMemory = 0x1000,
        CausePreampConnect = 0x2000,
        CausePreampDisconnect = 0x4000,
        CauseStable = 0x8000,
        /// <summary>
        /// With 0x8000 set, the bits below form a code, not flags. For example, CounterWrap 0x8300
        /// contains both IntEt and AnalogModem bits.
        /// </summary>
        Cause831IntEt = (0x8000 | 0x0100),
        CauseAnalogModem = (0x8000 | 0x0200),
        CauseCounterWrap = (0x8000 | 0x0300),
        CauseInternalFault = (0x8000 | 0x0400),
        CauseMeterUpdate = (0x8000 | 0x0500),
        CauseChargeTempFault = (0x8000 | 0x0600),
        CauseChargeVoltageFault = (0x8000 | 0x0700),
        CauseBatteryTypeFault = (0x8000 | 0x0800),
        CauseMask = 0xFF00,
        /// <summary>
        /// Marker and time-sync causes reuse 0x0100 and up, the same numbers as CauseKey, CauseIO
        /// and CauseTimer. Lookup by value may return any of these names.
        /// </summary>
        CauseMarker1 = 0x0100,      // Marker event triggered by marker 1
		CauseMarker2 = 0x0200,      // Marker event triggered by marker 2
		CauseMarker3 = 0x0300,      // Marker event triggered by marker 3
		CauseMarker4 = 0x0400,      // Marker event triggered by marker 4
		CauseMarker5 = 0x0500,      // Marker event triggered by marker 5
		CauseMarker6 = 0x0600,      // Marker event triggered by marker 6
		CauseMarker7 = 0x0700,      // Marker event triggered by marker 7
		CauseMarker8 = 0x0800,      // Marker event triggered by marker 8
		CauseMarker9 = 0x0900,      // Marker event triggered by marker 9
		CauseMarker10 = 0x0A00,      // Marker event triggered by marker 10
        CauseTimeSyncPositive = 0x0100,      // NTP time jumped forward
        CauseTimeSyncNegative = 0x0200       // NTP time jumped backward
    }
}
