/*
 * Exposes one static, writable integer, FreqLevelCount, initialised to 4.
 */
namespace BrireTo.SDK.LorvaDex.Core;

public class CalConstants
{
    //Constructor.
    public CalConstants() { }
    public static int FreqLevelCount = 4;
}
