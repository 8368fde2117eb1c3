/*
 * Zero-based band indexes: 0 is Z and 1 is Mid, then the bands from Freq_6_3 at 0x02 to Freq_20000
 * at 0x25. That makes 36 bands, the same count as the 36-entry oba arrays.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum Frequency
{
    // All frequency stuff in 831 is 0 based.
    Freq_Z = 0x00,           // Fz
    Freq_Mid = 0x01,
    Freq_6_3 = 0x02,
    /// <summary>
    /// FreqOffset shares the value 2 with Freq_6_3, so subtracting it gives a band's 0-based
    /// position; for example, Freq_1000 (0x18, 24) minus 2 is 22.
    /// </summary>
    FreqOffset = 2,
    Freq_8 = 0x03,
    Freq_10 = 0x04,
    Freq_12_5 = 0x05,
    Freq_16 = 0x06,
    Freq_20 = 0x07,
    Freq_25 = 0x08,
    Freq_31_5 = 0x09,
    Freq_40 = 0x0A,
    Freq_50 = 0x0B,
    Freq_63 = 0x0C,
    Freq_80 = 0x0D,
    Freq_100 = 0x0E,
    Freq_125 = 0x0F,
    Freq_160 = 0x10,
    Freq_200 = 0x11,
    Freq_250 = 0x12,
    Freq_315 = 0x13,
    Freq_400 = 0x14,
    Freq_500 = 0x15,
    Freq_630 = 0x16,
    Freq_800 = 0x17,
    Freq_1000 = 0x18,
    Freq_1250 = 0x19,
    Freq_1600 = 0x1A,
    Freq_2000 = 0x1B,
    Freq_2500 = 0x1C,
    Freq_3150 = 0x1D,
    Freq_4000 = 0x1E,
    Freq_5000 = 0x1F,
    Freq_6300 = 0x20,
    Freq_8000 = 0x21,
    Freq_10000 = 0x22,
    Freq_12500 = 0x23,
    Freq_16000 = 0x24,
    Freq_20000 = 0x25,
    Freq_Invalid = 0x26,
    /// <summary>
    /// Max is Freq_Invalid, 0x26, one past the last band.
    /// </summary>
    Max = Freq_Invalid,
}
