/*
 * Frequency weightings A, C and Z, numbered 0, 1 and 2.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum FreqWeighting_t
    {
        [DisplayString(Name = "A")] FREQWT_A = 0,
        [DisplayString(Name = "C")] FREQWT_C = 1,
        [DisplayString(Name = "Z")] FREQWT_Z = 2
    }
}
