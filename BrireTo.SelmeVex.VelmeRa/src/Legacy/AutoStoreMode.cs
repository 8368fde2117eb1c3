/*
 * Three modes numbered 0 to 2, with Off as the default 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AutoStoreMode
    {
        Off =0,
        On,
        AutoStop
    }
}
