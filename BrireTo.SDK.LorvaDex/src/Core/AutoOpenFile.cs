/*
 * Always is 0, Prompt 1 and Never 2, in declaration order.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum AutoOpenFile
    {
        Always = 0,
        Prompt,
        Never
    }
}
