/*
 * Base for metadata blocks, each carrying a settable BlockTag.
 */
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.Interface;

public interface IMetaBlock
{
	BlockTag BlockTag { get; set; }
}
