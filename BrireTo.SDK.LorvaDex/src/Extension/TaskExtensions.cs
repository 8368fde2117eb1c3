/*
 * Task helpers: two fire-and-forget runners that send faults to a callback instead of the caller,
 * continuations that run only after the first task succeeds, and DisposeAsync, which awaits a task
 * and disposes its result. The keepContext and continueOnCapturedContext flags go straight to
 * ConfigureAwait, so the default of false resumes off the captured context.
 */
namespace BrireTo.SDK.LorvaDex.Extension;

public static class TaskExtensions
{
    /// <summary>
    /// As an async void method it cannot be awaited by the caller. A fault goes to onException when
    /// one is given, otherwise to ToFullExceptionString, and is not rethrown. An exception thrown
    /// by onException itself escapes the method.
    /// </summary>
    public static async void SafeFireAndForget(this Task task, bool keepContext = false, Action<Exception> onException = null)
    {
        try
        {
            await task.ConfigureAwait(keepContext);
        }
        catch (Exception ex) when (onException != null)
        {
            onException.Invoke(ex);
        }
        catch (Exception ex)
        {
            // log or otherwise process exception object
            ex.ToFullExceptionString();
        }
    }

    public static async void SafeFireAndForget<T>(this Task<T> task, bool keepContext = false, Action<Exception> onException = null) where T : IDisposable
    {
        try
        {
            // DisposeAsync already handles task faults with the same onException, so these catch
            // blocks only see what escapes it.
            await task.DisposeAsync(keepContext, onException);
        }
        catch (Exception ex) when (onException != null)
        {
            onException.Invoke(ex);
        }
        catch (Exception ex)
        {
            // log or otherwise process exception object
            ex.ToFullExceptionString();
        }
    }

    #region File contains multiple task extensions
    // use ContinueWithAsync to keep the async code clean when you'd normally be using ContinueWith in the non-async world
    public static async Task<T2> ContinueWithAsync<T1, T2>(this Task<T1> task, Func<T1, Task<T2>> continuation, bool continueOnCapturedContext = false)
    {
        // If task faults or is cancelled, the await rethrows and continuation never runs, so the
        // returned task carries that exception; the overloads below follow the same rule.
        var result = await task.ConfigureAwait(continueOnCapturedContext);
        return await continuation(result).ConfigureAwait(continueOnCapturedContext);
    }

    public static async Task<T> ContinueWithAsync<T>(this Task task, Func<Task<T>> continuation, bool continueOnCapturedContext = false)
    {
        await task.ConfigureAwait(continueOnCapturedContext);
        return await continuation().ConfigureAwait(continueOnCapturedContext);
    }
    
    public static async Task ContinueWithAsync<T>(this Task<T> task, Func<T, Task> continuation, bool continueOnCapturedContext = false)
    {
        var result = await task.ConfigureAwait(continueOnCapturedContext);
        await continuation(result).ConfigureAwait(continueOnCapturedContext);
    }

    public static async Task ContinueWithAsync(this Task task, Func<Task> continuation, bool continueOnCapturedContext = false)
    {
        await task.ConfigureAwait(continueOnCapturedContext);
        await continuation().ConfigureAwait(continueOnCapturedContext);
    }
    
    public static async Task<T2> ContinueWithAsync<T1, T2>(this Task<T1> task, Func<T1, T2> continuation, bool continueOnCapturedContext = false)
    {
        var result = await task.ConfigureAwait(continueOnCapturedContext);
        return continuation(result);
    }
    
    public static async Task<T> ContinueWithAsync<T>(this Task task, Func<T> continuation, bool continueOnCapturedContext = false)
    {
        await task.ConfigureAwait(continueOnCapturedContext);
        return continuation();
    }
    
    public static async Task ContinueWithAsync<T>(this Task<T> task, Action<T> continuation, bool continueOnCapturedContext = false)
    {
        var result = await task.ConfigureAwait(continueOnCapturedContext);
        continuation(result);
    }

    public static async Task ContinueWithAsync(this Task task, Action continuation, bool continueOnCapturedContext = false)
    {
        await task.ConfigureAwait(continueOnCapturedContext);
        continuation();
    }
    #endregion

    public static async Task DisposeAsync<T>(this Task<T> task, bool keepContext = false, Action<Exception> onException = null) where T : IDisposable
    {
        try
        {
            // The using disposes the result as soon as it arrives, and a null result is simply not
            // disposed. A fault in the task or in Dispose goes to the catch blocks.
            using (await task.ConfigureAwait(keepContext))
            {
                return;
            }
        }
        catch (Exception ex) when (onException != null)
        {
            onException.Invoke(ex);
        }
        catch (Exception ex)
        {
            // log or otherwise process exception object
            ex.ToFullExceptionString();
        }
    }
}
