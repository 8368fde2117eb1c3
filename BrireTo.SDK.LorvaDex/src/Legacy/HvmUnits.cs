/*
 * Vibration units by index, M_PerSecSq at 0 through Microns_PerSecSq at 6.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum HvmUnits
{
    M_PerSecSq = 0,
    Cm_PerSecSq = 1,
    Ft_PerSecSq = 2,
    Inch_PerSecSq = 3,
    g = 4,
    dB = 5,
    Microns_PerSecSq = 6,
}
