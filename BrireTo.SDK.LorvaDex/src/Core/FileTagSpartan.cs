/*
 * File tags numbered 0 to 7. These differ from BlockTagSpartan: Overall is 0 here but 4 there.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum FileTagSpartan
    {
        Overall,
        SessionLog,
        Notes,
        TimeHistory,
        SoundRecords,
        Manifest,
        MeasHist,
        AgencyApproval
    }
}
