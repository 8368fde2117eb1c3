/*
 * Gives a process-wide exclusive lock through a named system mutex. The constructor acquires it
 * and Dispose releases it, so the object is meant to live in a using block around the protected
 * work.
 */
using System;
using System.Reflection;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Core
{
    public class SingleAccessResource : IDisposable
    {
        private Mutex? _mutex;
        private bool _hasHandle;

        private static string s_defaultResourceId = Assembly.GetExecutingAssembly().FullName!;

        public SingleAccessResource() : this(0) { }

        public SingleAccessResource(int timeOut) : this(timeOut, s_defaultResourceId) { }

        public SingleAccessResource(int timeOut, string resourceId)
        {
            ArgumentException.ThrowIfNullOrEmpty(resourceId);

            // The doubled braces are literal, so resourceId "abc" becomes "Global\{abc}". The
            // Global prefix makes the name visible across sessions.
            string mutexName = string.Format("Global\\{{{0}}}", resourceId);
            _mutex = new Mutex(false, mutexName, out bool _);

            try
            {
                // A negative timeout waits forever. Zero, from the parameterless constructor,
                // makes one non-blocking attempt.
                timeOut = timeOut < 0 ? Timeout.Infinite : timeOut;
                _hasHandle = _mutex.WaitOne(timeOut, false);
                if (!_hasHandle)
                {
                    throw new TimeoutException("Timeout waiting for exclusive access on SingleAccessResource");
                }
            }
            catch (AbandonedMutexException abandonException)
            {
                // The mutex was abandoned in another process,
                // it still gets acquired
                _ = abandonException.Message;
                // An abandoned mutex is still owned by this thread, so the flag is set for Dispose
                // to release it.
                _hasHandle = true;
            }
        }

        private bool _isDisposed;
        protected void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing && _mutex is not null)
                {
                    // ReleaseMutex needs ownership by the calling thread, so disposal must run on
                    // the thread that constructed the object.
                    if (_hasHandle)
                    {
                        _mutex.ReleaseMutex();
                    }
                    _mutex.Close();
                }

                _isDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
