namespace BrireTo.SDK.LorvaDex.Legacy;

public enum IntMethod
{
    /// <summary>
    /// None is 0.
    /// </summary>
    None,
    Single,
    Double
}
