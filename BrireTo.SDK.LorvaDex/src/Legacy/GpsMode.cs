/*
 * GPS mode: Off 0, On 1, Auto 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum GpsMode
{
    Off = 0,
    On = 1,
    Auto = 2,
}
