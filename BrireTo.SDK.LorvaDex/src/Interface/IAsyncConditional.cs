/*
 * Waits on predicates: Run with a try count defaulting to 20, and WaitUntil with or without a
 * timeout.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAsyncConditional
{
    Task Run(Func<bool> func, int tries = 20);
    Task WaitUntil(Func<bool> precondition);
    Task<bool> WaitUntil(Func<bool> precondition, TimeSpan timeout);
}
