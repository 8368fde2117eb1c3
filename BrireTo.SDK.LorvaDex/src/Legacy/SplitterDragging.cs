/*
 * Holds one static flag shared by all code in the process.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public static class SplitterDragging
    {
        public static bool InProgress;
    }
}
