namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Low bits carry fault flags. Bits 26 to 28 hold a 3-bit upgrade code rather than separate flags.
/// </summary>
[Flags]
public enum ErrorFlags : uint
{
    None = 0,
    FlashReadFailure = 0x01,
    FlashReadDismissed = 0x02,
    FileSystemCorrupt = 0x04,
    SerialNumberError = 0x02000000,
    NoUserSDCard = 0x40000000,
    NoSensorConnected = 0x80000000,
    UpgradeStat3 = 0x04000000,
    UpgradeStat2 = 0x08000000,
    UpgradeStat1 = 0x10000000,
    UpgradeType = 0x20000000,          // one bit for SBC and one for Switch processor
    /// <summary>
    /// 0x1C000000 = UpgradeStat3 | UpgradeStat2 | UpgradeStat1. Compute (flags &amp; mask) &gt;&gt;
    /// 26 to get the code from 0 to 7.
    /// </summary>
    UpdateCode_Mask = 0x1C000000,     // 3 bits wide

    UpdateCode_UpgStarted = UpgradeStat3,
    UpdateCode_UpgSuccess = UpgradeStat2, // UpgradedSuccessfully
    /// <summary>
    /// 0x0C000000 gives code 3.
    /// </summary>
    UpdateCode_Downgrade = UpgradeStat2 + UpgradeStat3, // WarningDowngradeVersion
    UpdateCode_SameVersion = UpgradeStat1, // WarningSameVersion
    /// <summary>
    /// 0x1C000000 gives code 7, which equals the whole mask.
    /// </summary>
    UpdateCode_Error = UpgradeStat1 +  UpgradeStat2 + UpgradeStat3, // Various major errors represented by the value 7
    TOTAL_MEMORY_INTERNAL = 0, // total memory is the internal memory; no file states this bit, so it matches none
}
