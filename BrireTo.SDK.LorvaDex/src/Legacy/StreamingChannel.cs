/*
 * Four channels numbered 0 to 3 in declaration order, Default first.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum StreamingChannel
    {
        Default,
        Block,
        Data,
        History,
    }
}
