/*
 * Metadata block under the ChartInfo tag that groups chart entries and starts with an empty list.
 */
using System.Collections.Generic;

using BrireTo.SDK.LorvaDex.Interface;

using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ChartMetaBlock : IChartMetaBlock
    {

        #region Properties

        public BlockTag BlockTag { get; set; }

        private IList<ChartInfo> _charts;
        public IList<ChartInfo> Charts
        {
            get { return _charts; }
            set { _charts = value; }
        }

        #endregion Properties

        #region Constructors
        public ChartMetaBlock()
        {
            // The tag is set here but stays writable, and the setter also accepts null for Charts.
            BlockTag = BlockTag.ChartInfo;
            _charts  = new List<ChartInfo>();
        }
        #endregion
    }
}
