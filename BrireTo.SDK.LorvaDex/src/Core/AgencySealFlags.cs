namespace BrireTo.SDK.LorvaDex.Core;

/// <summary>
/// A bit set recording which checks a file has failed. Valid is zero, meaning no flags are set.
/// </summary>
[System.Flags()]
public enum AgencySealFlags : uint
{
    Valid = 0x0000,
    Option = 0x0001,
    Firmware = 0x0002,
    Mode = 0x0004, //CAL: cal shutdown without save
    Preamp = 0x0008,
    Mic = 0x0010,
    NF30 = 0x0020, //CAL: was the 30s overload integrated for Noise Floor?
    Calibration = 0x0040, //LC: cal compare check
    Sensitivity = 0x0080, //LC: applied sens. adjustment
    MicCorrection = 0x0100, //LC: applied mic corrections
    Merged = 0x0200, //LC: files were merged
    Hardware = 0x0400,
    Tampered = 0x0800, //LC: file fixup/mofication
    /// <summary>
    /// The high bit is kept apart from the device-reported flags in the low bits.
    /// </summary>
    ParseError = 0x800000, //parsing error occurred
    /// <summary>
    /// The flags of a file whose agency seal is off (020's TranslatorModel); no file states its value.
    /// </summary>
    AGENCY_OFF
}

public enum AgencySealState : uint
{
    /// <summary>
    /// Since Valid is 0, this equals Firmware|Calibration (0x42), not zero.
    /// </summary>
    Valid = (uint)(AgencySealFlags.Valid | AgencySealFlags.Firmware | AgencySealFlags.Calibration),
    /// <summary>
    /// A broken agency seal (020's TranslatorModel); no file states its value.
    /// </summary>
    Broken
}
