/*
 * Gives a tagged block's place as a long offset and length, plus an extra info string.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IMetaBlockInfo : IMetaBlock
{
	long Offset { get; set; }
	long Length { get; set; }
	string ExtraInfo { get; set; }
}
