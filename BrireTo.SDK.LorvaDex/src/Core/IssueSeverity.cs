/*
 * Issue severity, with Serious at 0 ahead of Minor at 1.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum IssueSeverity
    {
        Serious,
        Minor
    }
}
