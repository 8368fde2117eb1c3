/*
 * Numbers stream history periods from 0; values 0 to 12 rise from 20 ms to one minute.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum StreamHistoryPeriod
    {
        P20ms,     // 0 --- must match TH_DEC_20MS
        P50ms,     // 1
        P100ms,    // 2
        P200ms,    // 3
        P500ms,    // 4
        P1s,        // 5
        P2s,        // 6
        P5s,        // 7
        P10s,        // 8
        P15s,        // 9
        P20s,        // 10
        P30s,        // 11
        P1m,        // 12
        /// <summary>
        /// Shorter periods follow as 13 to 15.
        /// </summary>
        P2500us,
        P5ms,
        P10ms
    };
}
