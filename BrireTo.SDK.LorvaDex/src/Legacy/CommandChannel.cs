/*
 * Channel selectors for commands; Cal stands apart at 169, after Leq at 5.
 */
namespace BrireTo.SDK.LorvaDex.Legacy;

public enum CommandChannel
{
    Default = 0,
    Level = 1,
    Peak = 2,
    Max = 3,
    Min = 4,
    Leq = 5,
    Cal = 169
}
