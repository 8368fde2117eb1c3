/*
 * Three scale choices numbered 0 to 2, so each value is an index and not a percentage.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum DisplayScaleFactor
    {
        SF100 = 0,
        SF125 = 1,
        SF150 = 2,
    }
}
