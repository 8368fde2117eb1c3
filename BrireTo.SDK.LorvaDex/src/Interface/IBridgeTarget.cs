namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// So you can update properties and get them from the GroupedProperties instead of the device
/// </summary>
public interface IBridgeTarget
{
    /// <summary>
    /// Names the properties to fetch.
    /// </summary>
    Task SetDataNeeded(IEnumerable<string> properties);
}
