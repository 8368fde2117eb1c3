/*
 * A metadata block listing other blocks, with version strings and stream positions for meter data
 * end and the next block.
 */
using System.Collections.Generic;
using BrireTo.SDK.LorvaDex.MetaData;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IManifestMetaBlock: IMetaBlock
{
	string AppVersion { get; }
	IList<MetaBlockInfo> BlockList { get; set; }
	string Version { get; set; }

	long EndOfMeterDataPos { get; set; }
	long NextMetaBlockPos { get; set; }
}
