/*
 * Classifies a Type by exact match against fixed sets, so Nullable forms, enums, char and bool
 * never count as numeric.
 */
namespace BrireTo.SDK.LorvaDex.Extension;

public static class TypeExtensions
{
    private static readonly HashSet<Type> NumericTypes =
    [
        typeof(byte),
        typeof(Decimal),
        typeof(Double),
        typeof(Single),
        typeof(Int32),
        typeof(Int64),
        typeof(SByte),
        typeof(Int16),
        typeof(UInt32),
        typeof(UInt64),
        typeof(UInt16)
    ];

    /// <summary>
    /// Holds the hash codes of the same eleven types as NumericTypes, for use by IsNumericHash.
    /// </summary>
    private static readonly HashSet<int> NumericTypeHashes =
    [
        typeof(byte).GetHashCode(),
        typeof(decimal).GetHashCode(),
        typeof(double).GetHashCode(),
        typeof(float).GetHashCode(),
        typeof(int).GetHashCode(),
        typeof(long).GetHashCode(),
        typeof(sbyte).GetHashCode(),
        typeof(short).GetHashCode(),
        typeof(uint).GetHashCode(),
        typeof(ulong).GetHashCode(),
        typeof(ushort).GetHashCode()
    ];

    public static bool IsNumeric(this Type type)
    {
        return NumericTypes.Contains(type);
    }

    /// <summary>
    /// Looks up Type.GetHashCode in NumericTypeHashes instead of looking up the Type itself in
    /// NumericTypes.
    /// </summary>
    public static bool IsNumericHash(this Type type)
    {
        return NumericTypeHashes.Contains(type.GetHashCode());
    }

    public static bool IsDateTime(this Type type)
    {
        // Only an exact match counts, so DateTime? and DateTimeOffset both return false.
        return (type == typeof(DateTime));
    }

    public static bool IsString(this Type type)
    {
        return (type == typeof(String));
    }
}
