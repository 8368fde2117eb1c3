using Sharp = WebSocketSharp;

namespace BrireTo.SelmeVex.LDWebSockets;

/// <summary>A text or binary message received from the server.</summary>
public class MessageEventArgs : EventArgs
{
    public MessageEventArgs(bool isText, string data, byte[] rawData)
    {
        IsText = isText;
        Data = data;
        RawData = rawData;
    }

    public bool IsText { get; }
    public bool IsBinary => !IsText;
    public string Data { get; }
    public byte[] RawData { get; }
}

/// <summary>
/// Exception may be null when the reported error carries none.
/// </summary>
public class ErrorEventArgs : EventArgs
{
    public ErrorEventArgs(string message, Exception? exception)
    {
        Message = message;
        Exception = exception;
    }

    public string Message { get; }
    public Exception? Exception { get; }
}

public class CloseEventArgs : EventArgs
{
    /// <summary>
    /// WasClean tells whether the closing handshake completed.
    /// </summary>
    public CloseEventArgs(ushort code, string reason, bool wasClean)
    {
        Code = code;
        Reason = reason;
        WasClean = wasClean;
    }

    public ushort Code { get; }
    public string Reason { get; }
    public bool WasClean { get; }
}

/// <summary>
/// The websocket client the meter tabs open to a meter's <c>/websock</c> status stream (ws:// or
/// wss://). The protocol work is done by websocket-sharp; this class logs each step to the
/// caller's <see cref="IWebSocketLogger"/>.
/// </summary>
public class WebSocket : IDisposable
{
    private readonly Sharp.WebSocket _socket;
    private readonly IWebSocketLogger _log;

    public event EventHandler? OnOpen;
    public event EventHandler<MessageEventArgs>? OnMessage;
    public event EventHandler<ErrorEventArgs>? OnError;
    public event EventHandler<CloseEventArgs>? OnClose;

    public WebSocket(string url, IWebSocketLogger log, params string[] protocols)
    {
        _log = log;
        Url = url;
        _socket = new Sharp.WebSocket(url, protocols);
        // All of websocket-sharp's own log lines go to Debug, whatever their level.
        _socket.Log.Output = (data, file) => _log.Debug(data.Message);
        // Events are raised with this wrapper as sender, not the websocket-sharp socket.
        _socket.OnOpen += (s, e) => { _log.Debug($"Opened {Url}"); OnOpen?.Invoke(this, e); };
        // Arguments are copied into this library's own types, so subscribers need no
        // websocket-sharp reference.
        _socket.OnMessage += (s, e) => OnMessage?.Invoke(this, new MessageEventArgs(e.IsText, e.Data, e.RawData));
        _socket.OnError += (s, e) => { _log.Error(e.Message); OnError?.Invoke(this, new ErrorEventArgs(e.Message, e.Exception)); };
        _socket.OnClose += (s, e) => { _log.Debug($"Closed {Url}: {e.Code} {e.Reason}"); OnClose?.Invoke(this, new CloseEventArgs(e.Code, e.Reason, e.WasClean)); };
    }

    public string Url { get; }

    public bool IsAlive => _socket.IsAlive;

    /// <summary>The connection is open (no ping, unlike IsAlive).</summary>
    public bool IsConnected => _socket.ReadyState == Sharp.WebSocketState.Open;

    public void SetCookie(Net.Cookie cookie)
    {
        // Only the name, value, expiry and HttpOnly flag are passed on; the cookie's other fields
        // are dropped.
        _socket.SetCookie(new Sharp.Net.Cookie(cookie.Name, cookie.Value)
        {
            Expires = cookie.Expires,
            HttpOnly = cookie.HttpOnly,
        });
    }

    public void Connect() => _socket.Connect();

    /// <summary>
    /// This returns at once, and the outcome arrives through OnOpen, OnError or OnClose.
    /// </summary>
    public void ConnectAsync() => _socket.ConnectAsync();

    public void Send(string data) => _socket.Send(data);

    public void Close() => _socket.Close();

    public void CloseAsync() => _socket.CloseAsync();

    public void Dispose() => ((IDisposable)_socket).Dispose();
}
