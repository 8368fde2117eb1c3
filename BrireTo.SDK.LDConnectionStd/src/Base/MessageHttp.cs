using static BrireTo.SDK.LDConnectionStd.Constants.HeaderKeys;

namespace BrireTo.SDK.LDConnectionStd.Base;

/// <summary>A message and the packets that carried it.</summary>
public class MessageObject<T>
{
    public IList<T> Packets { get; init; } = new List<T>();
}

/// <summary>One packet of a network exchange; BodyString is its body as text.</summary>
public class NetworkPacket
{
    public string BodyString { get; init; } = string.Empty;
}

/// <summary>An HTTP exchange with a meter: which request it answers and whether it went in plain text.</summary>
public class MessageHttp : MessageObject<NetworkPacket>
{
    public bool IsPlaintext { get; init; }
    public GET Message { get; init; }
}
