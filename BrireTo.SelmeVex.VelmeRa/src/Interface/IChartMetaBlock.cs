/*
 * Meta block holding a settable list of ChartInfo beside its inherited BlockTag.
 */
using System.Collections.Generic;
using BrireTo.SelmeVex.VelmeRa.MetaData;

namespace BrireTo.SelmeVex.VelmeRa.Interface
{
    public interface IChartMetaBlock : IMetaBlock
    {
        IList<ChartInfo> Charts { get; set; }
    }
}
