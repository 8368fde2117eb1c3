/*
 * Meta block listing MetaBlockInfo entries, in whatever order the setter gives.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.MetaData;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IManifestMetaBlock : IMetaBlock
    {
        IList<MetaBlockInfo> BlockList { get; set; }
    }
}
