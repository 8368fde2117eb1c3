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
    }
}
