/*
 * Observer that ignores every value and the completion signal. On error it only builds the full
 * exception text and then discards it.
 */
using System;
using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Reactive
{

    public class DebugObserver<T>(string name, bool showDebug, string classAndKey) : IObserver<T>
    {
        private readonly string _name = name;

        /// <summary>
        /// ShowDebug and ClassAndKey are fixed at construction and exposed read-only.
        /// </summary>
        public bool ShowDebug { get; } = showDebug;


        public string ClassAndKey { get; } = classAndKey;


        public void OnNext(T value)
        { 
        }

        public void OnError(Exception ex)
        { 
            _ = ex.ToFullExceptionString();  
        }


        public void OnCompleted()
        {
        }

    }
}
