/*
 * Runs delegates on one cached UI dispatcher, either inline when the caller already owns it or by
 * queuing them. The dispatcher is fixed on first need: Initialize pins the calling thread's
 * dispatcher, and otherwise the first use takes the WPF application's dispatcher or the current
 * thread's. The Check variants skip the queue on the owning thread; Begin variants return tasks,
 * Invoke variants block.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrireTo.SDK.LorvaDex.Utilities;

namespace BrireTo.SelmeVex.G4.Utilities
{
    /// <summary>
    /// Runs work on the UI thread's dispatcher (the one MVVM Light's DispatcherHelper held), through
    /// the IDispatcherHelper interface. Initialize captures the dispatcher of the calling (UI) thread.
    /// </summary>
    public class DispatcherHelperEx : IDispatcherHelper
    {
        private Dispatcher _uiDispatcher;

        /// <summary>
        /// Without Initialize and without an Application, the first caller's thread dispatcher is
        /// cached for good.
        /// </summary>
        private Dispatcher UIDispatcher => _uiDispatcher ??= System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        public void Initialize()
        {
            // A dispatcher already cached by an earlier call is kept, so a later Initialize on
            // another thread changes nothing.
            _uiDispatcher ??= Dispatcher.CurrentDispatcher;
        }

        public Task BeginInvokeOnUi(Action action) => UIDispatcher.InvokeAsync(action).Task;

        public Task<T> BeginInvokeOnUi<T>(Func<T> function) => UIDispatcher.InvokeAsync(function).Task;

        public Task CheckBeginInvokeOnUi(Action action)
        {
            if (UIDispatcher.CheckAccess())
            {
                try
                {
                    action();
                    return Task.CompletedTask;
                }
                catch (Exception ex)
                {
                    // Failures run inline come back as a faulted task, just as queued work would
                    // report them.
                    return Task.FromException(ex);
                }
            }
            return BeginInvokeOnUi(action);
        }

        public Task<T> CheckBeginInvokeOnUi<T>(Func<T> function)
        {
            if (UIDispatcher.CheckAccess())
            {
                try
                {
                    return Task.FromResult(function());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }
            return BeginInvokeOnUi(function);
        }

        public void CheckInvokeOnUi(Action action)
        {
            // Both paths return only after the action has run.
            if (UIDispatcher.CheckAccess())
                action();
            else
                UIDispatcher.Invoke(action);
        }

        public T CheckInvokeOnUi<T>(Func<T> function) =>
            UIDispatcher.CheckAccess() ? function() : UIDispatcher.Invoke(function);
    }
}
