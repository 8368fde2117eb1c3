namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// Audio processing for events (no processing, extract events, single strike processing)
    /// </summary>
    public enum ProcessingType
    {
        /// <summary>
        /// NotEnabled is 0, so an unset value means no processing.
        /// </summary>
        NotEnabled,
        ExtractEvents,
        SingleStrikeEvents
    };
}
