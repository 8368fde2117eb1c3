/*
 * Date order codes: 0 puts the year first, and 1 puts the day first.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DateFormatSpartan_t
    {
        YYYYMMDD = 0,
        DDMMYYYY = 1
    }
}
