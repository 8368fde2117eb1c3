namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// A simple disposable class that executes an action <em>before</em> disposing if <typeparamref name="T"/> is disposable as well.
/// </summary>
/// <typeparam name="T">The data in question</typeparam>
public class TriggerOnDispose<T> : IDisposable
{
    private readonly Func<Task>? _action;
    private bool _disposedValue;

    public TriggerOnDispose(T data, Func<Task>? action)
    {
        Data = data;
        _action = action;
    }

    /// <summary>
    /// The data to be disposed of along with its own internal action.
    /// </summary>
    public T Data { get; }

    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                // Run our action
                _action?.Invoke()?.GetAwaiter().GetResult();

                // If our data is disposable, Dispose() it along with us
                if (Data is IDisposable disposable)
                    disposable.Dispose();
            }

            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
