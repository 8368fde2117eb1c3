namespace BrireTo.SDK.LorvaDex.Legacy;

public enum IntegrationMethod
{
    /// <summary>
    /// Linear is 0.
    /// </summary>
    Linear = 0,
    Exponential = 1,
    /// <summary>
    /// Linear integration whose peak is taken with the record's time-weighting detector, so peak labels name it.
    /// </summary>
    LinearWithPeakDetector = 2,
}
