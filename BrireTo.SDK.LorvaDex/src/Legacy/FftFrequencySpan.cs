/*
 * Frequency spans by index, widest first: FS20000Hz is 0, FS100Hz is 7.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftFrequencySpan
{
    FS20000Hz,
    FS10000Hz,
    FS5000Hz,
    FS2000Hz,
    FS1000Hz,
    FS500Hz,
    FS200Hz,
    FS100Hz,
}
