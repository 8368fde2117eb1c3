namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// The aliases share values, for example Slm and SoundLevelMeter are both 0, so a value maps back
/// to more than one name.
/// </summary>
public enum DeviceType
{
    SoundLevelMeter = 0,             // meter stat types follow below...
    Slm = SoundLevelMeter,
    HumanVibrationMeter = 1,
    Hvm = HumanVibrationMeter,
    Dosimeter = 2,
    Spartan = Dosimeter,
    X21 = 3,
    Cal = 4,
    /// <summary>
    /// Not yet known (a default connection parameter).
    /// </summary>
    eUndefined = -1,
    /// <summary>
    /// A DFU target reached over telnet.
    /// </summary>
    Sunhunter = 5
}
