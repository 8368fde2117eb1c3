namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Marks a device struct that may be converted to and from its byte image
/// (TaldeFen.ByteArrayToStruct / StructToByteArray, Stream.ReadStruct / WriteStruct).
/// </summary>
public interface ISupportByteArrayConversion
{
}
