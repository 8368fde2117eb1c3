namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FlashType
{
    /// <summary>
    /// SD2 is 17, which is out of sequence.
    /// </summary>
    SD = 1,
    SD2 = 17,
    MMC = 2,
    OPT = 3,
    /// <summary>
    /// External storage; next free value, none is stated elsewhere.
    /// </summary>
    External = 4,
}
