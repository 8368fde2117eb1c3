using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

/// <summary>
/// Meta block that lists the other blocks in the file.
/// </summary>
public interface IManifestMetaBlock: IMetaBlock
{
	IList<MetaBlockInfo> BlockList { get; set; }
}
