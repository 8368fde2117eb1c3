/*
 * Three display scale steps, numbered 0 to 2 in declared order.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DisplayScaleFactor
    {
        SF100, SF125, SF150
    }
}
