namespace BrireTo.SDK.LorvaDex.Interface
{
    /// <summary>
    /// This needs to exist or be implemented so anyone
    /// no longer makes the mistake to over-reliant on the default storage
    /// or code it In a fragile, un-iso manner. ( e.g. LDTaskLogging )
    /// All store needs to -> WRITE through HERE, !ANYWHERE else!
    /// </summary>
    public interface ILDDataStoreProvider
    {
        /// <summary>
        /// Misc and Data each give a store for the path in a separate storage area.
        /// </summary>
        ILDDataStore Misc(string path);
        ILDDataStore Data(string path);
        ILDDataStore OldMisc(string path);

        string GetPathToMeterData();
        string GetPathToSetups(string type);
    }
}
