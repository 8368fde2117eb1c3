namespace BrireTo.SDK.LorvaDex.Core
{
    /// <summary>
    /// The trailing comments give the matching numeric format codes.
    /// </summary>
    public enum FormatType
    {
        None,
        dB,
        Date,
        Time,
        F00,    // N3
        Percent,
        F000,   // N4
        Permil, // ? W10
        Fms,    // ? W10
        F0,     // N1
        F1,     // N2
        F2,     // N3
        F3,     // N4
        F4,     // N5
        F5,     // N6
        F6,     // N7
        N7,     // N8
        EXP,    // N9
        UnderRange, // fill of the under-range conditional formats
        Engine,
        Current,
        String,     // text
        FIVE_DIGITS,
        FIVE_SIGNIFICANT_DIGITS,
        SIGNIFICANT_DIGITS_4,
        OPTIONAL_DECIMAL,
        Float0Percent,
        Short_String6,
        eFormatTypeFloat,
        PA,
        Psa,
        M2,
        SelText,
        TimeHistory,
    }
}
