/*
 * Heater state: Off 0, Enabled 1, Timed 2.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum HeaterState
{
    Off = 0,
    Enabled = 1,
    Timed = 2,
}
