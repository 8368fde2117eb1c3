/*
 * Dark is 0 and Light is 5, so values 1 to 4 name no theme.
 */
namespace BrireTo.SelmeVex.VelmeRa.Core
{
    public enum ColorTheme
    {
        Dark = 0,
        Light = 5
    }
}
