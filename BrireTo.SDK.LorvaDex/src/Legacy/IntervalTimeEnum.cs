namespace BrireTo.SDK.LorvaDex.Legacy;

/// <summary>
/// A list of the various periods commonly used (no smaller than 1 second) to measure sound pressure levels, intervals large enough to be humanly reasonable.
/// </summary>
public enum IntervalTimeEnum
{
    /// <summary>
    /// Slow is 0. The values are ordinals, not seconds.
    /// </summary>
    Slow = 0,
    A1Sec,
    A2Sec,
    A5Sec,
    A10Sec,
    A20Sec,
    A30Sec,
    A60Sec,
    A2Min,
    A5Min,
    A10Min,
    A20Min,
    A30Min,
    A60Min,
}
