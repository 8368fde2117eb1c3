/*
 * Gains as indices 0 to 3, so G60 is 3, not 60.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AxisGain
    {
        G0 = 0,
        G20,
        G40,
        G60
    }
}
