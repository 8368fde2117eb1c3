/*
 * Date orderings; DDMMYYYY is 0, and YYYYMMDD, which has no value, is 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum DateFormat
{
    DDMMYYYY,
    YYYYMMDD,
}
