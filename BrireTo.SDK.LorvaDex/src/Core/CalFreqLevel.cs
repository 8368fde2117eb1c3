/*
 * The four calibration frequency and level pairs; Count ends at 4, the number of pairs before it.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum CalFreqLevel
    {
        [DisplayString("1kHz114dB")] F1kL114,
        [DisplayString("1kHz94dB")] F1kL94,
        [DisplayString("250Hz114dB")] F250HzL114,
        [DisplayString("250Hz94dB")] F250HzL94,
        Count,
    }
}
