/*
 * Edits that can be applied to a band, numbered 0 to 3.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum EditBandAction
    {
        Offset,
        Exclude,
        Remove,
        BackErase,
    }
}
