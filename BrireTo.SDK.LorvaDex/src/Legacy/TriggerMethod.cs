/*
 * Two methods numbered by declaration order: Level 0, Dynamic 1.
 */
namespace BrireTo.SDK.LorvaDex.Legacy
{
    public enum TriggerMethod
    {
        Level,
        Dynamic
    }
}
