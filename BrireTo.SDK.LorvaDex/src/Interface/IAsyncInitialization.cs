/*
 * Exposes a Task that callers can await for asynchronous initialization.
 */
namespace BrireTo.SDK.LorvaDex.Interface;

public interface IAsyncInitialization
{
    Task Initialization { get; }
}
