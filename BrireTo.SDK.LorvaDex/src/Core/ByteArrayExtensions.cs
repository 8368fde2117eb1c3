using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.Core;

public static class ByteArrayExtensions
{
    /// <summary>
    /// The extension form of TaldeFen.ByteArrayToStruct: the struct held at offset in bytes.
    /// </summary>
    public static T ByteArrayToStruct<T>(this byte[] bytes, int offset = 0) where T : struct, ISupportByteArrayConversion
    {
        return TaldeFen.ByteArrayToStruct<T>(bytes, offset);
    }

    /// <summary>
    /// The extension form of TaldeFen.StructToByteArray: the bytes of obj.
    /// </summary>
    public static byte[] StructToByteArray<T>(this T obj, int offset = 0) where T : struct, ISupportByteArrayConversion
    {
        return TaldeFen.StructToByteArray(obj, offset);
    }
}
