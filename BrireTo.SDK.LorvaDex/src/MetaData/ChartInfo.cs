/*
 * Wraps one chart's data as a JSON object, and a null constructor argument is replaced by an empty
 * JObject.
 */
using Newtonsoft.Json.Linq;

using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Interface;

namespace BrireTo.SDK.LorvaDex.MetaData
{
    public class ChartInfo : IChartInfo
    {
        public JObject ChartData { get; set; }

        public ChartInfo(JObject newInfo)
        {
            ChartData = newInfo ?? new JObject();
        }

    }
}
