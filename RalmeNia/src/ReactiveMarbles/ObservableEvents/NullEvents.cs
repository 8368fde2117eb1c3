namespace ReactiveMarbles.ObservableEvents;

/// <summary>
/// Stand-in for the event wrappers the ReactiveMarbles.ObservableEvents source generator would
/// emit (the generator is not served here): it exposes no events.
/// </summary>
internal sealed class NullEvents
{
}
