/*
 * Disposable lock handle whose Acquired property tells whether the lock was obtained.
 */
using System;

namespace BrireTo.SDK.LorvaDex.Utilities
{
    public interface ILock : IDisposable
    {
        bool Acquired { get; }
    }
}
