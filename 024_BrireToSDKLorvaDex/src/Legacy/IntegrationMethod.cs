namespace BrireTo.SDK.LorvaDex.Legacy;

public enum IntegrationMethod
{
    /// <summary>
    /// Linear is 0.
    /// </summary>
    Linear = 0,
    Exponential = 1,
}
