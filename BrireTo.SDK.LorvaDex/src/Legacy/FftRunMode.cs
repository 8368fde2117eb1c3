namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftRunMode
{
    /// <summary>
    /// Implicit values from 0 to 5.
    /// </summary>
    ManualStop, CountStop, TimedStop, Continuous, SingleBlockTimer, DailyTimer,
    /// <summary>
    /// FFT measurement kinds: a running average, a history of spectra, and the combined modes
    /// (values follow on; stated nowhere).
    /// </summary>
    FFT_RUNNING, FFT_HISTORY, FFT_ALL, FFT_ALLC, FFT_ALLP,
}
