namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// Fits in a byte. Values 3 to 6 are reserved and 7 is Unknown.
/// </summary>
public enum AgencyType : byte
{
    None = 0,
    Ptb = 1,
    Lne = 2,
    Future3 = 3,
    Future4 = 4,
    Future5 = 5,
    Future6 = 6,
    Unknown = 7,
    /// <summary>
    /// Firmware-table results: an unlisted firmware (Nonbinding) and the standard a listed one is
    /// approved to.
    /// </summary>
    Nonbinding = 8,
    Ansi = 9,
    Iec = 10,
    LDA = 11
}
