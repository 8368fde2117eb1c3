/*
 * Holds four integer counts, added and updated for each of two sides, all starting at zero.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public class AudCalSyncMetrics
{
    public AudCalSyncMetrics()
    {
    }

    public int AddedOnPC { get; set; }
    public int UpdatedOnPC { get; set; }
    public int AddedOnOther { get; set; }
    public int UpdatedOnOther { get; set; }
}
