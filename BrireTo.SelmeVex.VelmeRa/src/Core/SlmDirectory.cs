/*
 * Two directory choices, with Data as the default 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum SlmDirectory
    {
        Data = 0,
        Setup = 1,
    }
}
