namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// None is 0, meaning no update kind is selected.
    /// </summary>
    public enum UpdateKind
    {
        None,
        LegacySlm,
        Hvm,
        M831C,
        Dfu,
        Cal,
    }
}
