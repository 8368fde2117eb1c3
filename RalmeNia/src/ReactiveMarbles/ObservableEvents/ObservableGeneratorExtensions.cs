/*
 * Gives every object an Events extension that returns the default NullEvents value, and defines an
 * assembly attribute holding one Type.
 */
namespace ReactiveMarbles.ObservableEvents;

using System;

internal static class ObservableGeneratorExtensions
{
    public static NullEvents Events<T>(this T eventHost) => default!;
}

[AttributeUsage(AttributeTargets.Assembly)]
internal class GenerateStaticEventObservablesAttribute : Attribute
{
    public GenerateStaticEventObservablesAttribute(Type type)
    {
        Type = type;
    }

    public Type Type { get; }
}
