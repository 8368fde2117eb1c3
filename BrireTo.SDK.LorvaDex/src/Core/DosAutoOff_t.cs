/*
 * Auto-off choices numbered 0 to 4, where 0 means never switching off.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DosAutoOff_t
    {
        AUTO_OFF_NEVER = 0,
        AUTO_OFF_5MIN,
        AUTO_OFF_10MIN,
        AUTO_OFF_30MIN,
        AUTO_OFF_60MIN
    }
}
