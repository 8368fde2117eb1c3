/*
 * Null-tolerant wrappers around IJavascriptCallback.ExecuteAsync, with and without an argument.
 * Each runs the callback only when it is not null and CanExecute is true, and otherwise completes
 * with a null response instead of throwing, so callers can pass optional callbacks straight in.
 */
using CefSharp;
using System;
using System.Runtime.Versioning;
using System.Threading.Tasks;

namespace BrireTo.SelmeVex.G4.Utilities
{
    public static class CefCallbackExtensions
    {
        public static async Task<JavascriptResponse?> TryExecuteAsync<T>(this IJavascriptCallback callback, T data)
        {
            JavascriptResponse? response = null;
            if (callback?.CanExecute == true)
            {
                response = await callback.ExecuteAsync(data);
            }

            return response;
        }

        public static async Task<JavascriptResponse?> TryExecuteAsync(this IJavascriptCallback callback)
        {
            JavascriptResponse? response = null;
            if (callback?.CanExecute == true)
            {
                response = await callback.ExecuteAsync();
            }

            return response;
        }
    }
}
