using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// Each started session holds one semaphore slot until EndSession is called with its number.
/// </summary>
public class SessionSemaphore : IDisposable
{
    private SemaphoreSlim _semaphoreSlim;
    private ConcurrentDictionary<long, int> _sessions = new ConcurrentDictionary<long, int>();
    private bool disposedValue;
    private long _nextSessionId = 1;
    private readonly CancellationTokenSource _disposalCts = new();

    public SessionSemaphore(int initialCount)
    {
        _semaphoreSlim = new SemaphoreSlim(initialCount);
    }

    public SessionSemaphore(int initialCount, int maxCount)
    {
        _semaphoreSlim = new SemaphoreSlim(initialCount, maxCount);
    }

    public async Task<long> StartSessionAsync()
    {
        if (disposedValue)
        {
            throw new ObjectDisposedException(nameof(SessionSemaphore));
        }

        try
        {
            await _semaphoreSlim.WaitAsync(_disposalCts.Token);
        }
        catch (OperationCanceledException)
        {
            // Disposal happened while we were waiting
            throw new ObjectDisposedException(nameof(SessionSemaphore));
        }

        // Double-check after acquiring - disposal might have happened exactly as we got the semaphore
        if (disposedValue)
        {
            // We acquired the semaphore but semaphore is now disposed
            // Release immediately and throw
            _semaphoreSlim.Release();
            throw new ObjectDisposedException(nameof(SessionSemaphore));
        }

        // The counter starts at 1 and is incremented before use, so the first session number is 2,
        // then 3, and so on; 0 and 1 are never issued.
        long sessionId = Interlocked.Increment(ref _nextSessionId);
        _sessions.TryAdd(sessionId, 0);

        return sessionId;
    }

    public bool EndSession(long sessionId)
    {
        bool returnValue = false;

        int value;
        // Only a number still in the table frees a slot, so ending the same session twice or
        // passing an unknown number returns false and releases nothing.
        if (_sessions.TryRemove(sessionId, out value))
        {
            try
            {
                if (!disposedValue)
                {
                    _semaphoreSlim.Release();
                }
            }
            catch (ObjectDisposedException)
            {
                // Semaphore was disposed, silently ignore
            }

            returnValue = true;
        }

        return returnValue;
    }

    #region IDisposable

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                // Cancel any waiting operations first
                _disposalCts.Cancel();

                // After clearing, EndSession finds no session and returns false for numbers handed
                // out before disposal.
                _sessions.Clear();
                _semaphoreSlim.Dispose();
                _disposalCts.Dispose();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    #endregion IDisposable
}
