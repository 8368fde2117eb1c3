/*
 * Never is 0; Min5 through Min60 follow as 1 to 4.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum AutoOff
    {
        Never = 0,
        Min5,
        Min10,
        Min30,
        Min60
    }
}
