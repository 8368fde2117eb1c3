namespace BrireTo.SelmeVex.LDWebSockets.Net;

/// <summary>A cookie sent with the websocket's opening handshake (the meter's session cookie).</summary>
public class Cookie
{
    public string Name { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
    public DateTime Expires { get; set; }
    public bool HttpOnly { get; set; }
}
