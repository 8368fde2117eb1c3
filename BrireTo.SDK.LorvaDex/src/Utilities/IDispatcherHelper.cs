/*
 * Runs actions or functions on the UI, either through Task-returning begin variants that can be
 * awaited or through synchronous check variants that return the result directly.
 */
using System;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public interface IDispatcherHelper
    {
        Task BeginInvokeOnUi(Action action);
        Task<T> BeginInvokeOnUi<T>(Func<T> function);

        Task CheckBeginInvokeOnUi(Action action);
        Task<T> CheckBeginInvokeOnUi<T>(Func<T> function);

        void CheckInvokeOnUi(Action action);
        T CheckInvokeOnUi<T>(Func<T> function);

        void Initialize();
    }
}
