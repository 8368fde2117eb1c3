/*
 * Blocks the caller until an async delegate finishes, starting it on the thread pool so its awaits
 * do not resume on a context the caller is blocking; Unwrap yields the inner task, and GetResult
 * rethrows its exception unwrapped.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public static class AsyncHelper
    {
        private static readonly TaskFactory _taskFactory = new TaskFactory(CancellationToken.None,
            TaskCreationOptions.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);

        public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        {
            return _taskFactory
                .StartNew(func)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
        }

        public static void RunSync(Func<Task> func)
        {
            _taskFactory
                .StartNew(func)
                .Unwrap()
                .GetAwaiter()
                .GetResult();
        }
    }
}
