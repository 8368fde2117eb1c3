/*
 * A one-holder lock that callers can skip instead of block on. A caller gets an ILock and releases
 * the mutex by disposing it. TryAcquireLock never waits and returns a FailedLock when the mutex is
 * held. AcquireLock polls every 250 ms. AcquireLockAsync awaits the holder's task, which completes
 * on Dispose. With MutexWaitRule.NextInLine a caller waits only when no one else is already
 * waiting; otherwise it gets a failed lock. _mutexKey guards _currentLock and _waiting.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public class SkippingMutex
    {
        /// <summary>
        /// The task of this TaskCompletionSource completes when the lock is disposed, which resumes
        /// async waiters.
        /// </summary>
        public class Lock : TaskCompletionSource<bool>, ILock
        {
            private readonly SkippingMutex _parent;
            public bool Acquired => true;
            public Lock(SkippingMutex parent) => _parent = parent;
            public void Dispose()
            {
                // The holder is cleared before the task completes, so waiters that resume inline
                // find the mutex free.
                _parent._currentLock = null;

                // Any lines below will be non-deterministic and will execute inline
                SetResult(true);
            }
        }

        public class FailedLock : ILock
        {
            public bool Acquired => false;
            public void Dispose() { }
        }

        /// <summary>
        /// Counts the callers that are currently looping in AcquireLock or AcquireLockAsync, and
        /// NextInLine reads it.
        /// </summary>
        int _waiting = 0;
        private readonly object _mutexKey = new object();
        Lock? _currentLock;
        public ILock TryAcquireLock()
        {
            ILock? newLock = null;
            lock (_mutexKey)
            {
                if (_currentLock == null)
                {
                    _currentLock = new Lock(this);
                    newLock = _currentLock;
                }
                else
                {
                    newLock = new FailedLock();
                }
            }

            return newLock;
        }

        public async Task<ILock> TryAcquireLockAsync()
        {
            ILock? newLock = null;
            lock (_mutexKey)
            {
                if (_currentLock == null)
                {
                    // Assigning inside the lock means only one of two racing callers can become
                    // the holder.
                    newLock = _currentLock = new Lock(this);
                }
            }

            // When the mutex is held, this waits for the current holder to release it and then
            // returns a FailedLock, so the caller must try again.
            if (newLock == null)
            {
                Lock? wait = null;
                lock (_mutexKey)
                {
                    wait = _currentLock;
                }
                if (wait != null)
                {
                    await wait.Task;
                }
            }

            return newLock ?? new FailedLock();
        }

        public ILock AcquireLock(MutexWaitRule waitRule = MutexWaitRule.Always, Action<ILock>? checkin = default)
        {
            ILock newLock = TryAcquireLock();
            // checkin receives every attempt, including failed ones, so callers can observe each
            // retry.
            checkin?.Invoke(newLock);
            if (!newLock.Acquired)
            {
                // For example, with NextInLine and one caller already waiting, _waiting is 1, so
                // this caller returns its failed lock at once.
                if (waitRule == MutexWaitRule.Always || (waitRule == MutexWaitRule.NextInLine && _waiting == 0))
                {
                    lock (_mutexKey)
                    {
                        _waiting++;
                    }
                    while (!newLock.Acquired)
                    {
                        newLock = TryAcquireLock();
                        checkin?.Invoke(newLock);
                        if (!newLock.Acquired)
                        {
                            Thread.Sleep(TimeSpan.FromMilliseconds(250));
                        }
                    }
                    lock (_mutexKey)
                    {
                        _waiting--;
                    }
                }
            }

            return newLock;
        }

        public async Task<ILock> AcquireLockAsync(MutexWaitRule waitRule = MutexWaitRule.Always)
        {
            ILock newLock = TryAcquireLock();
            if (!newLock.Acquired)
            {
                if (waitRule == MutexWaitRule.Always || (waitRule == MutexWaitRule.NextInLine && _waiting == 0))
                {
                    lock (_mutexKey)
                    {
                        _waiting++;
                    }
                    while (!newLock.Acquired)
                    {
                        newLock = TryAcquireLock();

                        if (!newLock.Acquired)
                        {
                            var curLock = _currentLock;
                            // Awaiting the holder's task avoids polling. When the holder has
                            // already cleared itself, the loop tries again right away.
                            if (curLock != null) await curLock.Task;
                        }
                    }
                    lock (_mutexKey)
                    {
                        _waiting--;
                    }
                }
            }

            return newLock;
        }
    }
}
