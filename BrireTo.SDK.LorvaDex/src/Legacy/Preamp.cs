namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// Model numbers an outdoor/environmental preamp reports in EnvPreampInfo_t.modelnum.
/// </summary>
public enum Preamp : uint
{
    M426 = 426,
    M2102 = 2102,
    M2103 = 2103,
    M8451 = 8451
}
