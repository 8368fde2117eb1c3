/*
 * ColorTheme gives Dark 0 and gives Light 5, which is the ColorScheme value 1 plus 4.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum ColorScheme
    {
        Dark,
        Light,
    }

    public enum ColorTheme
    {
        Dark = (int)ColorScheme.Dark,
        Light = (int)ColorScheme.Light + 4
    }
}
