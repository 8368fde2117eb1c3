/*
 * Thirteen weighting identifiers, Ws through Wk, numbered 0 to 12 in declaration order.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum Weighting
    {
        Ws,
        Fa,
        Fb,
        Fc,
        Wh,
        Wm,
        Wb,
        Wc,
        Wd,

        We,
        Wg,
        Wj,
        Wk
    }
}
