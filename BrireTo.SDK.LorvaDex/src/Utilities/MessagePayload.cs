/*
 * Holds a notification name with an optional text message, object payload or sender, chosen by the
 * constructor used; only Nickname can change afterwards.
 */
namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// A notification name with an optional text or object payload.
/// </summary>
public class MessagePayload
{
    public MessagePayload(string notification)
    {
        Notification = notification;
    }

    /// <summary>
    /// Only this overload fills Message; MessageObj stays null.
    /// </summary>
    public MessagePayload(string notification, string message)
    {
        Notification = notification;
        Message      = message;
    }

    public MessagePayload(string notification, object messageObj)
    {
        Notification = notification;
        MessageObj   = messageObj;
    }

    /// <summary>
    /// Only this constructor sets Sender; the others leave it null.
    /// </summary>
    public MessagePayload(string notification, object? messageObj, object? sender)
    {
        Notification = notification;
        MessageObj   = messageObj;
        Sender       = sender;
    }

    public string Notification { get; }
    public object? Sender { get; }
    public string? Message     { get; }

    public object? MessageObj { get; }

    public string? Nickname { get; set; }
}
