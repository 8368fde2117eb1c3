namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    /// <summary>
    /// Whether a monitor found or lost the device it reports.
    /// </summary>
    public enum ConnectionState
    {
        Found,
        Lost,
    }

    /// <summary>
    /// What kind of discovery a monitor reports: an ordinary one, a device just detected locally,
    /// or a meter that answers only in secure mode.
    /// </summary>
    public enum ConnectionEvent
    {
        Generic,
        Detected,
        SecureMode,
    }
}
