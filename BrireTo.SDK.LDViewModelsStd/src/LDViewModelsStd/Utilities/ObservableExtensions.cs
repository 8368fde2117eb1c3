using System;
using System.Reactive;
using System.Reactive.Linq;

namespace BrireTo.SDK.LDViewModelsStd
{
    public static class ObservableExtensions
    {
        /// <summary>
        /// Reduces each value to a plain signal, for pipelines that only care that something changed.
        /// </summary>
        public static IObservable<Unit> ToSignal<T>(this IObservable<T> source) => source.Select(_ => Unit.Default);

        /// <summary>
        /// Subscribes to the pipeline; with showDebug on, each value, the error and the completion
        /// are written to the debug output under the meter's class and key and the given tag.
        /// </summary>
        public static IDisposable DebugSubscribe<T>(this IObservable<T> source, string tag, bool showDebug, string classAndKey) =>
            source.Subscribe(
                x => { if (showDebug) System.Diagnostics.Debug.WriteLine($"{classAndKey}: {tag}: OnNext {x}"); },
                ex => { if (showDebug) System.Diagnostics.Debug.WriteLine($"{classAndKey}: {tag}: OnError {ex.Message}"); },
                () => { if (showDebug) System.Diagnostics.Debug.WriteLine($"{classAndKey}: {tag}: OnCompleted"); });
    }
}
