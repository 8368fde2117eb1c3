/*
 * Extension methods that wait a given number of milliseconds (100 by default) off the UI thread,
 * then run an action or async function through the dispatcher, returning a task for the whole
 * sequence.
 */
using System.Windows.Threading;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.Tools.WinSpecific.Extensions
{
    public static class DispatcherExtensions
    {
        public static Task MagicalDelayToTheUi(this Dispatcher dispatcher, Action action, int delay = 100)
        {
            return Task.Run(() => Task.Delay(delay))
                .ContinueWithAsync(async () => await dispatcher.BeginInvoke(action), false);
        }
        public static Task MagicalDelayToTheUi(this Dispatcher dispatcher, Func<Task> func, int delay = 100)
        {
            // The first await yields the Task returned by func on the dispatcher thread, and the
            // second waits for that Task to finish.
            return Task.Run(() => Task.Delay(delay))
                .ContinueWithAsync(async () => await await dispatcher.InvokeAsync(func), false);
        }
    }
}
