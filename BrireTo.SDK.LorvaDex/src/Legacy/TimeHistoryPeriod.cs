/*
 * Values 0 to 20 rise from 20 ms to 24 h; 13 means P2m here but P2500us in StreamHistoryPeriod.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum TimeHistoryPeriod
    {
        P20ms,
        P50ms,
        P100ms,
        P200ms,
        P500ms,
        P1s,
        P2s,
        P5s,
        P10s,
        P15s,
        P20s,
        P30s,
        P1m,
        P2m,
        P5m,
        P10m,
        P15m,
        P20m,
        P30m,
        P1h,
        P24h,
        P2500us,
        P5ms,
        P10ms
    };
}
