/*
 * Kinds of display string, numbered 0 to 6 in declared order.
 */
namespace BrireTo.SDK.LorvaDex.Core
{
    public enum DisplayStringType
    {
        DisplayString,
        ShortDisplayString,
        LongDisplayString,
        Default,
        Tooltip,
        ConnectionString,
        ScientificUnits,
    }
}
