using System;
using System.Threading;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    /// <summary>
    /// A non-reentrant lock built on an AutoResetEvent that starts signalled. Each release happens
    /// when the returned handle is disposed.
    /// </summary>
    public class CustomSemaphore : IDisposable
    {
        AutoResetEvent _mutex = null;

        class CriticalSectionLifeSpan : System.IDisposable
        {
            AutoResetEvent _mutex = null;

            public CriticalSectionLifeSpan(AutoResetEvent mutex)
            {
                _mutex = mutex;
            }

            public void Dispose()
            {
                // A null event, meaning the lock was not acquired, makes Dispose do nothing, so
                // the handle can always go in a using block.
                _mutex?.Set();
            }
        }

        public CustomSemaphore(AutoResetEvent mutex)
        {
            _mutex = mutex;
        }

        bool _disposedValue = false; // To detect redundant calls
        bool _ownsMutex = false;

        /// <summary>
        /// Only an event created here is owned and disposed. An event passed in stays the caller's.
        /// </summary>
        public CustomSemaphore() : this(new AutoResetEvent(true))
        {
            _ownsMutex = true;
        }

        /// <summary>
        /// Blocks with no timeout. Calling it again on the same thread before disposing the handle
        /// deadlocks, because the event has no owner thread.
        /// </summary>
        public IDisposable LockOrWait()
        {
            // Wait for the mutex
            _mutex.WaitOne();

            // Lifetime created, reset event and clsoe
            return new CriticalSectionLifeSpan(_mutex);
        }

        public IDisposable LockOrWait(TimeSpan timeout, out bool acquired)
        {
            acquired = _mutex.WaitOne(timeout);

            // Lifetime created, reset event and close
            return new CriticalSectionLifeSpan(acquired ? _mutex : null);
        }

        public IDisposable LockOrSkip(out bool acquired)
        {
            // try to acquire mutex
            acquired = _mutex.WaitOne(0);

            // Lifetime created - Reset Event triggered and object closed
            return new CriticalSectionLifeSpan(acquired ? _mutex : null);
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                if (disposing && _ownsMutex)
                {
                    _mutex?.Dispose();
                }

                _disposedValue = true;
            }
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
