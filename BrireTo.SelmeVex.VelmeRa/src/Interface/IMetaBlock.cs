/*
 * Base contract for meta blocks: each carries a settable BlockTag.
 */
using BrireTo.SelmeVex.VelmeRa.Legacy;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IMetaBlock
    {
        BlockTag BlockTag { get; set; }
    }
}
