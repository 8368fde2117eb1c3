/*
 * Three wait choices for a mutex, Never, NextInLine and Always, valued 0 to 2.
 */
namespace BrireTo.SDK.LorvaDex.Utilities
{
    public enum MutexWaitRule
    {
        Never,
        NextInLine,
        Always
    }
}
