/*
 * Battery charge states numbered 0 to 5, with display names on the two-word states.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ChargeState
    {
        Shutdown = 0,
        Standby = 1,
        Charging = 2,
        [DisplayString("Charge Complete")] ChargeComplete = 3,
        [DisplayString("Charge Fault")] ChargeFault = 4,
        Discharging = 5,
    }
}
