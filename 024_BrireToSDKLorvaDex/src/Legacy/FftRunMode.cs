namespace BrireTo.SDK.LorvaDex.Legacy;

public enum FftRunMode
{
    /// <summary>
    /// Implicit values from 0 to 5.
    /// </summary>
    ManualStop, CountStop, TimedStop, Continuous, SingleBlockTimer, DailyTimer,
}
