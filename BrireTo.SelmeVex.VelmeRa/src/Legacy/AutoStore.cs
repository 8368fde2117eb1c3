/*
 * Three choices numbered 0 to 2, with None as the default 0.
 */
namespace BrireTo.SelmeVex.VelmeRa.Legacy
{
    public enum AutoStore
    {
        None = 0,
        Prompt,
        Store
    }
}
