/*
 * Three band actions numbered 0 to 2, with Offset as the default 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum EditBandAction
    {
        Offset = 0,
        Exclude = 1,
        Remove = 2,
    }
}
