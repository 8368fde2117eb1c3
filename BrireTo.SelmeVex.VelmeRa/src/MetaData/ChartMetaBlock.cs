/*
 * Metadata block tagged as chart info that holds a list of chart entries, starting with an empty
 * list so entries can be added straight after construction.
 */
using BrireTo.SelmeVex.VelmeRa.Interface;
using BrireTo.SelmeVex.VelmeRa.Legacy;
using System.Collections.Generic;

namespace BrireTo.SelmeVex.VelmeRa.MetaData
{
    public class ChartMetaBlock : IMetaBlock, IChartMetaBlock
    {
        private IList<ChartInfo> _charts;


        public BlockTag BlockTag { get; set; }
        public IList<ChartInfo> Charts { get { return _charts; } set { _charts = value; } }


        public ChartMetaBlock()
        {
            BlockTag = BlockTag.ChartInfo;
            Charts = new List<ChartInfo>();
        }
    }
}
