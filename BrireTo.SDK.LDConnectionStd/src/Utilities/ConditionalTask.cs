/*
 * Polls a condition until it holds; it is checked before any delay, so a condition already true
 * completes without waiting.
 */
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LDConnectionStd.Utilities
{
    /// <summary>
    /// Awaits a condition by polling it.
    /// </summary>
    public static class ConditionalTask
    {
        public static async Task WaitUntil(Func<bool> condition, int pollMilliseconds = 100)
        {
            while (!condition())
            {
                // With the default 100 ms, a condition turning true is noticed up to about 100 ms
                // later.
                await Task.Delay(pollMilliseconds);
            }
        }
    }
}
