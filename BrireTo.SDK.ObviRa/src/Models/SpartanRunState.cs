namespace BrireTo.SDK.ObviRa.Models
{
    public enum SpartanRunState : int
    {
        Stop = 0x01,
        Pause = 0x02,
        Run = 0x03,
        /// <summary>
        /// Locked bit 0x10 is added to a base state, e.g. RunLocked 0x13 = Run 0x03 | Locked.
        /// </summary>
        Locked = 0x10,
        StopLocked = 0x11,
        PauseLocked = 0x12,
        RunLocked = 0x13,
        Reset = 0,
        Calibrating = 4,
        Powering_On = 5,
        Initializing = 6,
        Error = 7,
        Store = 8,
        Upgrading = 9,
        LockedReset = Locked,
        /// <summary>
        /// Further run states the meter reports, below the Locked bit so masking it keeps them.
        /// </summary>
        Armed = 10,
        Offload = 11,
        Sleep = 12,
        Stopping = 13,
        WaitingForAttachFeet = 14,
        WaitingForPrimaryPort = 15,
        /// <summary>
        /// RS_FRESH is a flag bit like Locked, set on a freshly stopped state; RS_UNKNOWN is a
        /// state not yet known, outside the base states and both flag bits.
        /// </summary>
        RS_FRESH = 0x20,
        RS_UNKNOWN = 0x40,
    }
}
