/*
 * Six option keys numbered 0 to 5, from DevPurgeAge to ShowNonFieldCommSites.
 */
namespace BrireTo.SDK.LorvaDex.PersistanceGroups
{
    public enum Options
    {
        DevPurgeAge,
        OkToPurgeTcpEntries,
        OkToPurgeNicknamedEntries,
        HistoryTimeoutMonths,
        ShowHidden,
        ShowNonFieldCommSites,
    }
}
