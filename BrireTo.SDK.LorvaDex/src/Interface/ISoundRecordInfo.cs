namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Where a sound recording block sits in the file.
/// </summary>
public interface ISoundRecordInfo : IMetaBlockInfo
{
}
