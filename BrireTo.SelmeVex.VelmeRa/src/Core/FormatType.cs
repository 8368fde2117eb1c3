/*
 * Formats numbered 0 to 16 whose values don't follow digit count: F00 is 4, F000 is 6, but F0 is
 * 9.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum FormatType
    {
        None = 0,
        dB = 1,
        Date = 2,
        Time = 3,
        F00 = 4,
        Percent = 5,
        F000 = 6,
        Permil = 7,
        Fms = 8,
        F0 = 9,
        F1 = 10,
        F2 = 11,
        F3 = 12,
        F4 = 13,
        F5 = 14,
        F6 = 15,
        N7 = 16,
    }
}
