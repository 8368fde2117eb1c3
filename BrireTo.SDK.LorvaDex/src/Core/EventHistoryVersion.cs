/*
 * Event history format versions; AnyData at 4 follows Base at 3.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum EventHistoryVersion
    {
        Base = 3,
        AnyData = 4,
    }
}
