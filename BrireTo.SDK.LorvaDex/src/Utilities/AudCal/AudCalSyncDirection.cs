namespace BrireTo.SDK.LorvaDex.Utilities.AudCal
{
    /// <summary>
    /// Direction of synchronization.
    /// </summary>
    public enum AudCalSyncDirection
    {
        /// <summary>
        /// ToPc is 0, so a default value means a sync toward the PC database.
        /// </summary>
        ToPc,
        FromPc
    }
}
