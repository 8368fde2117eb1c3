namespace BrireTo.SDK.LorvaDex.Legacy;

public enum IntMethod
{
    /// <summary>
    /// None is 0.
    /// </summary>
    None,
    Single,
    Double,
    /// <summary>
    /// HVM200 combined metrics (RMS, peak and VDV together); next value, stated nowhere.
    /// </summary>
    Combined_Metrics
}
