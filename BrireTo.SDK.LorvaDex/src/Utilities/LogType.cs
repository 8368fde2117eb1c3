/*
 * Log categories numbered 0 to 9, from None through FileProcessing; the values are sequential, not
 * flags.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public enum LogType
    {
        None  = 0,
        GeneralLog  = 1,
        ConnCommG4  = 2,
        ConnCommServer  = 3,
        ConnServInitLog = 4,
        JobMgr  = 5,
        Monitors  = 6,
        Ble = 7,
        ResourceLog = 8,
        FileProcessing = 9,
    }
}
