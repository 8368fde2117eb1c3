using BrireTo.SDK.LorvaDex.Extension;

namespace BrireTo.SDK.LorvaDex.Utilities;

/// <summary>
/// A selectable enum value for option lists; Name is its localized display string.
/// </summary>
public class EnumValueSelection<T> where T : System.Enum
{
    public T Value { get; }
    public virtual string Name => Value.GetLocalizedDisplayString();

    public EnumValueSelection(T value)
    {
        Value = value;
    }

    public override string ToString() => Name;
}
