/*
 * Device core states numbered -1 to 17.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum CoreState
    {
        Recovery = -1,
        Error = 0,
        Initializing = 1,
        Stopped = 2,
        StopReset = 3,
        StopStored = 4,
        Waiting = 5,
        Running = 6,
        /// <summary>
        /// Paused and PrevOk share 7, so a 7 cannot tell them apart and ToString may give either
        /// name.
        /// </summary>
        Paused = 7,
        PrevOk = 7,
        Sleeping = 8,
        Calibrating = 9,
        Recording = 10,
        RecordDone = 11,
        Playing = 12,
        CheckingCal = 13,
        USBRC0 = 14,
        WaitFileRecovery = 15,
        Maintenance = 16, // for factory use
        RestorePrev = 17,
    }
}
