namespace BrireTo.SDK.LorvaDex.Utilities
{
    public enum ConnectionAggregationType
    {
        /// <summary>
        /// Values 0 to 2 describe whether a connection appeared, disappeared or changed.
        /// </summary>
        FoundConnection,
        LostConnection,
        ChangeConnection,
        /// <summary>
        /// A meter back from a BLE DFU connection while its firmware update is being tracked.
        /// </summary>
        DfuMode
    }
}
