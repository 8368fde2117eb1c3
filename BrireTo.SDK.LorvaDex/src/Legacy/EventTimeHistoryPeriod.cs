/*
 * Time-history periods by index, P20ms at 0 through P10s at 8.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum EventTimeHistoryPeriod
{
    P20ms = 0,
    P50ms = 1,
    P100ms = 2,
    P200ms = 3,
    P500ms = 4,
    P1s = 5,
    P2s = 6,
    P5s = 7,
    P10s = 8
}
