/*
 * Time history periods numbered 0 to 4. The number is an index, not the period in seconds.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DosTimeHistPeriod_t
    {
        [DisplayString(Name = "1 s")] DTH_PERIOD_1S,
        [DisplayString(Name = "5 s")] DTH_PERIOD_5S,
        [DisplayString(Name = "15 s")] DTH_PERIOD_15S,
        [DisplayString(Name = "30 s")] DTH_PERIOD_30S,
        [DisplayString(Name = "60 s")] DTH_PERIOD_60S,
    }
}
