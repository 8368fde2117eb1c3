using BrireTo.SDK.LorvaDex.MetaData;
using Newtonsoft.Json.Linq;

namespace BrireTo.SDK.LorvaDex.Legacy
{
    /// <summary>
    /// Chart settings of an SLM record, kept in its metadata's chart block as HvmRecord keeps them.
    /// </summary>
    public partial class SlmRecord
    {
        public override void UpdateChartInfo(JObject chartInfo)
        {
            // Only one chart is kept: the first call adds it and later calls overwrite Charts[0].
            if (MetaRec.ChartBlock.Charts.Count == 0)
            {
                MetaRec.ChartBlock.Charts.Add(new ChartInfo(chartInfo));
            }
            else
            {
                MetaRec.ChartBlock.Charts[0].ChartData = chartInfo;
            }
            MetaRec.IsModified = true;
        }

        public override JObject GetChartInfo()
        {
            JObject chartData = new JObject();
            if (MetaRec.ChartBlock.Charts.Count != 0)
                chartData = MetaRec.ChartBlock.Charts[0].ChartData;

            return chartData;
        }
    }
}
