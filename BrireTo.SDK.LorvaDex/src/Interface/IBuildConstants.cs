namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// The build's version, type and dates, registered in the services' containers; BuildConstants
/// holds them as static members, so the interface adds none.
/// </summary>
public interface IBuildConstants
{
}
