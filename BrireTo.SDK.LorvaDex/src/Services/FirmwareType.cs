namespace BrireTo.SDK.LorvaDex.Services
{
    /// <summary>
    /// Values are implicit. M730 and M821 come after IntEt, so insert new members at the end only.
    /// </summary>
    public enum FirmwareType
    {
        M200,
        M831,
        M831C,
        /// <summary>
        /// Firmware type Value for all LxT meters, including  SoundPro and DLxTs
        /// </summary>
        LxT,
        /// <summary>
        /// Firmware type Value for INT_ET, PRM1790 or any meter that uses the Intelligent ET Daemon for connection
        /// </summary>
        IntEt,
        M730,
        M821,
    }
}
